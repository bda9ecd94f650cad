/*
 * Code-behind that only loads this view's XAML layout.
 */
using Avalonia.Controls;

namespace ZenveVan.Mac.Views;

public partial class AssistantPlaceholderView : UserControl
{
    public AssistantPlaceholderView()
    {
        InitializeComponent();
    }
}
