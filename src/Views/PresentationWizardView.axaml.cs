using Avalonia.Controls;
using ZenveVan.Mac.ViewModels;

namespace ZenveVan.Mac.Views;

public partial class PresentationWizardView : UserControl
{
    public PresentationWizardView()
    {
        InitializeComponent();
    }
}
