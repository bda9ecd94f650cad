/*
 * Turns one feature's subscription state from IAssistantSubscriptionUiAccess into bindable flags
 * and labels. These cover run versus subscribe buttons, paywall, limit and badge visibility, and
 * status text. State is pulled after an async feature refresh, or read directly from the access
 * object whenever its AccessChanged event fires. ApplyState copies each snapshot into private-set
 * properties and raises a change notification for every one, the derived aliases included. The
 * subscribe command opens the purchase dialog and then refreshes, so a purchase shows up without
 * waiting for an event.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using ZENVEVAN.Core.Interfaces;

namespace ZenveVan.Mac.ViewModels;

public sealed class SubscriptionGatePresenter : ViewModelBase
{
    private readonly string _featureKey;
    private readonly IAssistantSubscriptionUiAccess _access;
    private readonly ISubscriptionUiService _subscriptionUi;

    /// <summary>
    /// Alias of ShowIncludedBadge; being computed, it only updates in the view because ApplyState
    /// raises its name explicitly.
    /// </summary>
    public bool ShowPremiumBadge => ShowIncludedBadge;

    public string PremiumBadgeLabel => BadgeLabel;

    public string BadgeLabel { get; private set; } = string.Empty;

    public string StatusLine { get; private set; } = string.Empty;

    public string UsageLine { get; private set; } = string.Empty;

    public string RenewDateLabel { get; private set; } = string.Empty;

    /// <summary>
    /// Starts true so the run action is visible before the first state arrives; ApplyState
    /// overwrites it.
    /// </summary>
    public bool ShowRunButton { get; private set; } = true;

    public bool ShowSubscribeButton { get; private set; }

    public bool ShowSubscriptionPanel { get; private set; }

    public bool ShowPaywall { get; private set; }

    public bool ShowLimitExhausted { get; private set; }

    public bool ShowIncludedBadge { get; private set; }

    public bool IsLegacyMode { get; private set; }

    public string SubscribeButtonLabel { get; private set; } = "Оформить подписку";

    public System.Windows.Input.ICommand SubscribeCommand { get; }

    public SubscriptionGatePresenter(
        string featureKey,
        IAssistantSubscriptionUiAccess access,
        ISubscriptionUiService subscriptionUi)
    {
        _featureKey = featureKey;
        _access = access;
        _subscriptionUi = subscriptionUi;
        _access.AccessChanged += OnAccessChanged;
        SubscribeCommand = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(SubscribeAsync);
        // Starts a refresh without awaiting it, so the properties keep their defaults until the
        // first state is applied.
        _ = RefreshAsync();
    }

    /// <summary>
    /// Legacy mode bypasses gating entirely; otherwise both the last applied ShowRunButton and a
    /// fresh read of the feature state must allow running, so a shown paywall or exhausted limit
    /// blocks running even when the current state reports CanRun.
    /// </summary>
    public bool CanRun() =>
        IsLegacyMode || (ShowRunButton && _access.GetFeatureState(_featureKey).CanRun);

    public async Task RefreshAsync()
    {
        // ConfigureAwait(true) resumes on the captured context, so ApplyState raises its
        // notifications there.
        await _access.RefreshFeatureAsync(_featureKey).ConfigureAwait(true);
        ApplyState(_access.GetFeatureState(_featureKey));
    }

    public void Refresh() => ApplyState(_access.GetFeatureState(_featureKey));

    private void OnAccessChanged(object? sender, EventArgs e) => Refresh();

    private void ApplyState(AssistantSubscriptionUiState state)
    {
        IsLegacyMode = state.Mode == AssistantSubscriptionUiMode.LegacyNoGating;
        ShowPaywall = state.ShowPaywall;
        ShowLimitExhausted = state.ShowLimitExhausted;
        ShowIncludedBadge = state.ShowIncludedBadge;
        BadgeLabel = state.BadgeLabel;
        StatusLine = state.StatusLine;
        UsageLine = state.UsageLine;
        // Converted to local time and shown with the current culture's short date pattern; empty
        // when there is no renew date.
        RenewDateLabel = state.RenewDate.HasValue
            ? state.RenewDate.Value.ToLocalTime().ToString("d", CultureInfo.CurrentCulture)
            : string.Empty;
        // Subscribe and run are exclusive: ShowPaywall true with CanRun true shows subscribe and
        // hides run.
        ShowSubscribeButton = state.ShowPaywall || state.ShowLimitExhausted;
        ShowRunButton = !ShowSubscribeButton && state.CanRun;
        SubscribeButtonLabel = state.SubscribeButtonLabel;
        // Legacy mode hides the panel even when the state sets paywall, limit or badge flags.
        ShowSubscriptionPanel = !IsLegacyMode
                                && (state.ShowPaywall || state.ShowLimitExhausted || state.ShowIncludedBadge);

        // The properties have plain private setters with no notification, so each one, including
        // the two aliases, is raised here.
        OnPropertyChanged(nameof(ShowPremiumBadge));
        OnPropertyChanged(nameof(PremiumBadgeLabel));
        OnPropertyChanged(nameof(ShowSubscriptionPanel));
        OnPropertyChanged(nameof(ShowPaywall));
        OnPropertyChanged(nameof(ShowLimitExhausted));
        OnPropertyChanged(nameof(ShowIncludedBadge));
        OnPropertyChanged(nameof(IsLegacyMode));
        OnPropertyChanged(nameof(BadgeLabel));
        OnPropertyChanged(nameof(StatusLine));
        OnPropertyChanged(nameof(UsageLine));
        OnPropertyChanged(nameof(RenewDateLabel));
        OnPropertyChanged(nameof(ShowSubscribeButton));
        OnPropertyChanged(nameof(ShowRunButton));
        OnPropertyChanged(nameof(SubscribeButtonLabel));
    }

    private async Task SubscribeAsync()
    {
        // Refreshes after the dialog closes so a purchase made there is reflected in the flags.
        await _subscriptionUi.ShowPurchaseDialogAsync().ConfigureAwait(true);
        await RefreshAsync().ConfigureAwait(true);
    }
}
