using Avalonia.Controls;

namespace ZenveVan.Mac.Views;

/// <summary>
/// Subscription state of an assistant page; takes the page's view model as its DataContext.
/// </summary>
public partial class SubscriptionPremiumPanel : UserControl
{
    public SubscriptionPremiumPanel()
    {
        InitializeComponent();
    }
}
