using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using ZENVEVAN.Core.Interfaces;
using System.Threading.Tasks;

namespace ZenveVan.Mac.ViewModels;

/// <summary>
/// Базовый премиум-экран помощника с доступом по подписке.
/// </summary>
public abstract class AssistantPremiumViewModel : ViewModelBase
{
    protected AssistantPremiumViewModel(
        string featureKey,
        IAssistantSubscriptionUiAccess subscriptionAccess,
        ISubscriptionUiService subscriptionUi)
    {
        // Each derived screen passes its own feature key; all gate state is delegated to this
        // presenter.
        Subscription = new SubscriptionGatePresenter(featureKey, subscriptionAccess, subscriptionUi);
        // The page's Can* properties and commands read the gate, so a gate change (e.g. after
        // subscribing) re-queries them; the access service may report it off the UI thread.
        Subscription.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(SubscriptionGatePresenter.ShowRunButton))
                return;
            if (!Dispatcher.UIThread.CheckAccess())
                Dispatcher.UIThread.Post(NotifyGateDependents);
            else
                NotifyGateDependents();
        };
    }

    private void NotifyGateDependents()
    {
        OnPropertyChanged(string.Empty);
        foreach (var property in GetType().GetProperties())
            if (typeof(IRelayCommand).IsAssignableFrom(property.PropertyType))
                (property.GetValue(this) as IRelayCommand)?.NotifyCanExecuteChanged();
    }

    public SubscriptionGatePresenter Subscription { get; }

    public bool ShowSubscriptionPanel => Subscription.ShowSubscriptionPanel;
    public bool ShowSubscriptionCta => Subscription.ShowSubscribeButton;
    public bool ShowPlanBadge => Subscription.ShowIncludedBadge;
    public string PlanBadgeLabel => Subscription.BadgeLabel;

    /// <summary>
    /// Alias of ShowSubscriptionPanel for bindings that use the premium naming.
    /// </summary>
    public bool ShowPremiumPanel => ShowSubscriptionPanel;
    public string SubscribeButtonLabel => Subscription.SubscribeButtonLabel;
    public string StatusLine => Subscription.StatusLine;
    public string UsageLine => Subscription.UsageLine;

    /// <summary>
    /// Combines the screen's own precondition with the subscription gate; both must hold for the
    /// command to run.
    /// </summary>
    protected bool CanRunWhenSubscribed(bool baseCanRun)
        => baseCanRun && Subscription.CanRun();

    protected Task RefreshSubscriptionAccessAsync() => Subscription.RefreshAsync();

    /// <summary>
    /// Only asks the presenter to refresh; the page's properties are raised by the gate handler.
    /// </summary>
    protected void NotifyPremiumProperties() => Subscription.Refresh();
}
