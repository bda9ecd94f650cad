using Avalonia.Controls;

namespace ZenveVan.Mac.Views;

public partial class HistoryView : UserControl
{
    public HistoryView()
    {
        InitializeComponent();
    }
}
