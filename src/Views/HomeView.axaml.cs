using Avalonia.Controls;

namespace ZenveVan.Mac.Views;

/// <summary>Home shell: balance, quick actions entry, recent sessions.</summary>
public partial class HomeView : UserControl
{
    /// <summary>
    /// InitializeComponent loads the AXAML markup; without it the view stays empty.
    /// </summary>
    public HomeView() => InitializeComponent();
}
