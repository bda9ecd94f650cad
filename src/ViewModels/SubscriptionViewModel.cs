/*
 * Exposes the account's subscription from ISubscriptionStateService to the view: plan and badge
 * labels, status and date text, usage rows and transaction history, plus refresh, cancel and
 * purchase commands. ApplyState is the single path that copies the service snapshot into
 * properties. It runs at construction, on every StateChanged event and after the commands. The
 * toolkit generates notifying properties from the underscored fields and command properties from
 * the [RelayCommand] methods. The read-only aliases are notified by hand at the end of ApplyState,
 * which also re-evaluates whether the cancel command is enabled.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;
using ZENVEVAN.Core.DTO.Subscriptions;
using ZENVEVAN.Core.Interfaces;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZenveVan.Mac.ViewModels;

public partial class SubscriptionViewModel : ViewModelBase
{
    private readonly ISubscriptionStateService _state;
    private readonly ISubscriptionUiService _subscriptionUi;
    private readonly IMessageBoxService _messageBox;

    [ObservableProperty]
    private string _planLabel = "Free";

    [ObservableProperty]
    private string _badgeLabel = "Free";

    [ObservableProperty]
    private string _statusLabel = "Нет активной подписки";

    [ObservableProperty]
    private string _periodEndLabel = "—";

    [ObservableProperty]
    private string _nextBillingLabel = "—";

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _hasActiveSubscription;

    [ObservableProperty]
    private bool _cancelAtPeriodEnd;

    [ObservableProperty]
    private bool _subscriptionsEnabled;

    public SubscriptionViewModel(
        ISubscriptionStateService state,
        ISubscriptionUiService subscriptionUi,
        IMessageBoxService messageBox)
    {
        _state = state;
        _subscriptionUi = subscriptionUi;
        _messageBox = messageBox;
        // Any service state change re-runs ApplyState, keeping the view in step with updates
        // started elsewhere.
        _state.StateChanged += (_, _) => ApplyState();
        // ApplyState clears and refills both collections, so they must exist before the call
        // below.
        UsageItems = new ObservableCollection<SubscriptionUsageItemViewModel>();
        Transactions = new ObservableCollection<SubscriptionTransactionItemViewModel>();
        // Populates from the service's current snapshot instead of the field defaults.
        ApplyState();
    }

    public ObservableCollection<SubscriptionUsageItemViewModel> UsageItems { get; }

    public ObservableCollection<SubscriptionTransactionItemViewModel> Transactions { get; }

    public bool ShowSubscriptionSection => SubscriptionsEnabled;

    /// <summary>
    /// Hidden for a "Free" badge in any casing, which is also what ApplyState substitutes for a
    /// blank badge.
    /// </summary>
    public bool ShowPlanBadge => HasActiveSubscription && !string.Equals(BadgeLabel, "Free", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// False once cancellation is scheduled, so the cancel command is disabled rather than
    /// repeatable.
    /// </summary>
    public bool CanCancel => HasActiveSubscription && !CancelAtPeriodEnd;

    public string PlanDisplayName => PlanLabel;

    public string PlanStatusText => StatusLabel;

    /// <summary>
    /// No period start is tracked; this always reads as a dash.
    /// </summary>
    public string PeriodStartText => "—";

    public string PeriodEndText => PeriodEndLabel;

    public string NextBillingText => NextBillingLabel;

    public string StatusMessage => StatusLabel;

    [RelayCommand]
    private async Task RefreshSubscriptionAsync()
    {
        // The finally block clears IsLoading even if the refresh throws, and runs after ApplyState
        // has copied the service's own loading flag.
        IsLoading = true;
        try
        {
            await _state.RefreshAsync().ConfigureAwait(true);
            ApplyState();
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private async Task CancelSubscriptionAsync()
    {
        var confirmed = await _messageBox.ShowConfirmationAsync(
            "Отменить подписку? Доступ сохранится до конца оплаченного периода.",
            "Подписка").ConfigureAwait(true);
        // A declined prompt leaves state and IsLoading untouched.
        if (!confirmed)
        {
            return;
        }

        IsLoading = true;
        try
        {
            var ok = await _state.CancelAsync().ConfigureAwait(true);
            // Properties are re-applied only on success; a failed cancel leaves the display as it
            // was unless the service raises StateChanged.
            if (ok)
            {
                ApplyState();
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task OpenSubscriptionPurchaseAsync()
    {
        await _subscriptionUi.ShowPurchaseDialogAsync().ConfigureAwait(true);
        // Applies the service's state without refreshing it first, so changes appear only if the
        // service has already updated.
        ApplyState();
    }

    public async Task RefreshAsync()
    {
        // Goes through the generated command, so the command's running status also covers calls
        // made from outside the view.
        await RefreshSubscriptionCommand.ExecuteAsync(null).ConfigureAwait(true);
    }

    private void ApplyState()
    {
        IsLoading = _state.IsLoading;
        SubscriptionsEnabled = _state.Current.SubscriptionsEnabled;
        HasActiveSubscription = _state.Current.IsActive;
        CancelAtPeriodEnd = _state.Current.CancelAtPeriodEnd;
        PlanLabel = string.IsNullOrWhiteSpace(_state.Current.DisplayName) ? "Free" : _state.Current.DisplayName;
        BadgeLabel = string.IsNullOrWhiteSpace(_state.Current.BadgeLabel) ? "Free" : _state.Current.BadgeLabel;
        StatusLabel = BuildStatusLabel(_state.Current);
        PeriodEndLabel = FormatDate(_state.Current.CurrentPeriodEnd);
        // When cancellation is scheduled there is no next charge, so NextBillingAt is ignored.
        NextBillingLabel = _state.Current.CancelAtPeriodEnd ? "Не запланировано" : FormatDate(_state.Current.NextBillingAt);

        // Both collections are rebuilt from scratch on each call; a null usage result yields an
        // empty list.
        UsageItems.Clear();
        foreach (var item in _state.Usage?.Items ?? Array.Empty<SubscriptionUsageItemDto>())
        {
            UsageItems.Add(new SubscriptionUsageItemViewModel(item));
        }

        Transactions.Clear();
        foreach (var item in _state.Transactions)
        {
            Transactions.Add(new SubscriptionTransactionItemViewModel(item));
        }

        // These computed properties have no generated notification, so each is raised here.
        OnPropertyChanged(nameof(ShowSubscriptionSection));
        OnPropertyChanged(nameof(ShowPlanBadge));
        OnPropertyChanged(nameof(CanCancel));
        OnPropertyChanged(nameof(PlanDisplayName));
        OnPropertyChanged(nameof(PlanStatusText));
        OnPropertyChanged(nameof(PeriodEndText));
        OnPropertyChanged(nameof(NextBillingText));
        OnPropertyChanged(nameof(StatusMessage));
        // Re-queries CanCancel so the cancel command's enabled state follows the new flags.
        CancelSubscriptionCommand.NotifyCanExecuteChanged();
    }

    private static string BuildStatusLabel(CurrentSubscriptionDto current)
    {
        // Checks run in priority order: with subscriptions disabled the label says so even if
        // IsActive is true, and a scheduled cancellation outranks the plain active label.
        if (!current.SubscriptionsEnabled)
        {
            return "Подписки отключены";
        }

        if (!current.IsActive)
        {
            return "Нет активной подписки";
        }

        if (current.CancelAtPeriodEnd)
        {
            return "Отменена — доступ до конца периода";
        }

        return "Активна";
    }

    private static string FormatDate(DateTime? value)
    {
        if (value is null)
        {
            return "—";
        }

        // Converted to local time, where a value of unspecified kind is treated as UTC, and shown
        // with the full month name in the current culture.
        return value.Value.ToLocalTime().ToString("dd MMMM yyyy", CultureInfo.CurrentCulture);
    }
}
