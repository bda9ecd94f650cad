/*
 * Shows the user's ballot balance, the packages on sale and recent transactions, and runs
 * purchases of ballot packages or subscription plans. Balance follows the UI service's
 * BalanceChanged event, and any refresh signal starts RefreshAsync. Both purchase paths set
 * IsProcessingPurchase while buying and refresh afterwards, and ballot packages first pass the
 * legal consent check. Loading history clears the collection, fetches up to 50 entries for the
 * current user, and reports an empty or failed load through HistoryError.
 */
using System.Collections.ObjectModel;
using ZENVEVAN.Core.DTO.Subscriptions;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Options;
using ZenveVan.Mac.Services;
using ZenveVan.Mac.Views;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace ZenveVan.Mac.ViewModels;

public partial class BallotViewModel : ViewModelBase
{
    private readonly IBallotUiService _ballotUi;
    private readonly IBallotService _ballotService;
    private readonly ICurrentUserAccessor _userAccessor;
    private readonly MacLegalConsentLauncher _legalLauncher;
    private readonly IBallotBalanceRefreshSignal _balanceRefreshSignal;
    private readonly ISubscriptionStateService _subscriptionState;
    private readonly ISubscriptionUiService _subscriptionUi;
    private readonly LegalUrlsOptions _legalOptions;
    private readonly ILogger<BallotViewModel> _logger;

    [ObservableProperty] private int _balance;
    [ObservableProperty] private bool _isLoadingHistory;
    [ObservableProperty] private bool _isProcessingPurchase;
    [ObservableProperty] private string? _historyError;

    public ObservableCollection<BallotTransaction> Transactions { get; } = new();

    public BallotViewModel(
        IBallotUiService ballotUi,
        IBallotService ballotService,
        ICurrentUserAccessor userAccessor,
        MacLegalConsentLauncher legalLauncher,
        IBallotBalanceRefreshSignal balanceRefreshSignal,
        ISubscriptionStateService subscriptionState,
        ISubscriptionUiService subscriptionUi,
        LegalUrlsOptions legalOptions,
        ILogger<BallotViewModel> logger)
    {
        _ballotUi = ballotUi;
        _ballotService = ballotService;
        _userAccessor = userAccessor;
        _legalLauncher = legalLauncher;
        _balanceRefreshSignal = balanceRefreshSignal;
        _subscriptionState = subscriptionState;
        _subscriptionUi = subscriptionUi;
        _legalOptions = legalOptions;
        _logger = logger;

        // Keeps Balance in step with every value the UI service reports, including those produced
        // by refreshes started here.
        _ballotUi.BalanceChanged += (_, b) => Balance = b;
        // The refresh task is discarded, so the signal handler returns without waiting for the
        // refresh to finish.
        _balanceRefreshSignal.RefreshRequested += (_, _) => _ = RefreshAsync();
    }

    public IReadOnlyList<BallotPackage> Packages => _ballotUi.AvailablePackages;

    /// <summary>
    /// Subscribers are attached to the UI service itself, so they get the same notifications that
    /// update Balance.
    /// </summary>
    public event EventHandler<int>? BalanceChanged
    {
        add => _ballotUi.BalanceChanged += value;
        remove => _ballotUi.BalanceChanged -= value;
    }

    public async Task RefreshAsync()
    {
        await _ballotUi.RefreshAsync();
    }

    [RelayCommand]
    private Task RefreshBalanceAsync() => RefreshAsync();

    [RelayCommand]
    private async Task ShowPurchaseWindowAsync()
    {
        // Ignores the command while a purchase is still running.
        if (IsProcessingPurchase) return;

        // Make sure subscription plans are loaded
        if (_subscriptionState.Plans.Count == 0)
            await _subscriptionState.SyncAfterLoginAsync();

        BallotPackage? selectedBallot = null;
        SubscriptionPlanDto? selectedPlan = null;

        // Resolves to a window only under the classic desktop lifetime; otherwise it stays null.
        var mainWindow = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        var window = new BallotPurchaseWindow(Packages, _subscriptionState.Plans, _legalOptions);

        // The window reports choices through these events, and the captured locals are read once
        // the window has closed.
        window.BallotPackageSelected += p => selectedBallot = p;
        window.SubscriptionPlanSelected += p => selectedPlan = p;

        // ShowDialog waits for the window to close, while Show returns at once.
        if (mainWindow != null)
            await window.ShowDialog(mainWindow);
        else
            window.Show();

        // Set only for the purchase step; the finally clears it even when consent is refused or a
        // purchase throws.
        IsProcessingPurchase = true;
        try
        {
            // A selected plan takes precedence over a selected package, and the balance is
            // refreshed only when the plan purchase reports success.
            if (selectedPlan != null)
            {
                var success = await _subscriptionUi.PurchasePlanAsync(selectedPlan);
                if (success)
                    await RefreshAsync();
            }
            else if (selectedBallot != null)
            {
                // Declining consent ends the command without buying.
                if (!await _legalLauncher.EnsureAcceptedAsync()) return;
                await _ballotUi.PurchasePackageAsync(selectedBallot);
                await RefreshAsync();
            }
        }
        finally
        {
            IsProcessingPurchase = false;
        }
    }

    [RelayCommand]
    private async Task BuyPackageAsync(BallotPackage package)
    {
        // Consent is requested before the flag is set.
        if (package == null || IsProcessingPurchase) return;
        if (!await _legalLauncher.EnsureAcceptedAsync()) return;

        IsProcessingPurchase = true;
        try
        {
            await _ballotUi.PurchasePackageAsync(package);
            await RefreshAsync();
        }
        finally
        {
            IsProcessingPurchase = false;
        }
    }

    [RelayCommand]
    private async Task ShowHistoryAsync()
    {
        // The old entries are cleared before the fetch, so a failed load shows no stale rows.
        IsLoadingHistory = true;
        HistoryError = null;
        Transactions.Clear();
        try
        {
            var userId = _userAccessor.GetRequiredUserId();
            // ConfigureAwait(true) resumes on the captured context, so the bound collection is
            // filled where the await began.
            var history = await _ballotService.GetHistoryAsync(userId, 50).ConfigureAwait(true);
            foreach (var t in history)
                Transactions.Add(t);

            // An empty result is shown through the same message property as an error.
            if (Transactions.Count == 0)
                HistoryError = "История транзакций пуста.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load ballot history");
            // The exception's message is appended to the text shown to the user.
            HistoryError = "Не удалось загрузить историю: " + ex.Message;
        }
        finally
        {
            IsLoadingHistory = false;
        }
    }
}
