/*
 * Runs the subscription purchase flow on the Mac desktop. It gets legal consent, creates a payment
 * through the subscription client, opens the payment page in the browser and waits for the browser
 * to return to a local loopback address. It then polls the payment status API and refreshes the
 * shared subscription state. Plans come from ISubscriptionStateService, which is synced first when
 * it holds no plans. A plan picker window can feed the same flow.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using ZENVEVAN.Core.DTO.Subscriptions;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Options;
using ZENVEVAN.Infrastructure.Services;
using ZenveVan.Mac.Views;
using Microsoft.Extensions.Logging;

namespace ZenveVan.Mac.Services;

/// <summary>Покупка подписки и платежи для desktop Mac.</summary>
public sealed class MacSubscriptionUiService : ISubscriptionUiService
{
    /// <summary>
    /// Lets the status JSON match the lowercase status property however the server cases its field
    /// name.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly ISubscriptionClient _subscriptionClient;
    private readonly ISubscriptionStateService _state;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IUserNotificationService _notifications;
    private readonly ILogger<MacSubscriptionUiService> _logger;
    private readonly IErrorHandler _errorHandler;
    private readonly IAppNetworkState _networkState;
    private readonly ISafeLauncherService _safeLauncher;
    private readonly IProductAnalyticsTracker _analytics;
    private readonly MacLegalConsentLauncher _legalLauncher;
    private readonly LegalUrlsOptions _legalOptions;

    public MacSubscriptionUiService(
        ISubscriptionClient subscriptionClient,
        ISubscriptionStateService state,
        IHttpClientFactory httpClientFactory,
        IUserNotificationService notifications,
        ILogger<MacSubscriptionUiService> logger,
        IErrorHandler errorHandler,
        IAppNetworkState networkState,
        ISafeLauncherService safeLauncher,
        IProductAnalyticsTracker analytics,
        MacLegalConsentLauncher legalLauncher,
        LegalUrlsOptions legalOptions)
    {
        _subscriptionClient = subscriptionClient;
        _state = state;
        _httpClientFactory = httpClientFactory;
        _notifications = notifications;
        _logger = logger;
        _errorHandler = errorHandler;
        _networkState = networkState;
        _safeLauncher = safeLauncher;
        _analytics = analytics;
        _legalLauncher = legalLauncher;
        _legalOptions = legalOptions;
    }

    /// <summary>
    /// Each access creates a new client from the named "ApiClient" factory registration.
    /// </summary>
    private System.Net.Http.HttpClient ApiClient => _httpClientFactory.CreateClient("ApiClient");

    public async Task<bool> PurchasePlanAsync(string planId, CancellationToken cancellationToken = default)
    {
        // An empty plan list triggers a full state load, so the lookup by ID can succeed on first
        // use.
        if (_state.Plans.Count == 0)
            await _state.SyncAfterLoginAsync(cancellationToken).ConfigureAwait(true);

        var plan = _state.Plans.FirstOrDefault(p => string.Equals(p.PlanId, planId, StringComparison.OrdinalIgnoreCase));
        if (plan == null)
        {
            _notifications.ShowError("Тариф не найден.");
            return false;
        }

        return await PurchasePlanAsync(plan, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Returns true once payment creation and the browser round trip succeed, even when polling
    /// never confirms success; false covers no consent, creation errors, an error callback and
    /// exceptions.
    /// </summary>
    public async Task<bool> PurchasePlanAsync(SubscriptionPlanDto plan, CancellationToken cancellationToken = default)
    {
        if (!await EnsureLegalConsentBeforePaymentAsync(cancellationToken).ConfigureAwait(true))
            return false;

        // Marks the app busy for the whole flow, including the wait of up to ten minutes, until
        // the method exits.
        using var _ = _networkState.BeginBusy();

        try
        {
            _logger.LogInformation("Покупка подписки: {PlanId} за {Price} руб.", plan.PlanId, plan.PriceRub);
            // Analytics calls pass default instead of the caller's token, so cancellation does not
            // stop them. The price is formatted as a whole number with invariant culture, e.g. 299
            // becomes "299".
            await _analytics.TrackAsync("subscription_started", new Dictionary<string, string>
            {
                ["plan_id"] = plan.PlanId,
                ["amount_rub"] = plan.PriceRub.ToString("0", System.Globalization.CultureInfo.InvariantCulture),
                ["client"] = "avalonia",
            }, default).ConfigureAwait(true);

            // A fresh GUID in "N" format (32 hex digits, no hyphens) is generated for every
            // purchase call.
            var purchase = await _subscriptionClient.PurchaseAsync(plan.PlanId, Guid.NewGuid().ToString("N"), cancellationToken)
                .ConfigureAwait(true);

            // A reply with no payment URL counts as a failure even if Success is true, because the
            // browser step needs that URL.
            if (!purchase.Success || string.IsNullOrEmpty(purchase.PaymentUrl))
            {
                _notifications.ShowError(purchase.ErrorMessage ?? "Не удалось создать платёж.");
                return false;
            }

            var paymentId = purchase.InternalPaymentId;
            // The listener starts before the browser opens so an early redirect is not missed, and
            // await using disposes it on every exit path.
            await using var loopback = new DesktopOAuthLoopbackListener(7891, "/signin-payment", null, "localhost");
            loopback.StartListening();
            _safeLauncher.OpenUrl(purchase.PaymentUrl);

            // Waits up to ten minutes for the redirect to localhost:7891/signin-payment and
            // returns its query parameters.
            var query = await loopback.WaitForCallbackAsync(TimeSpan.FromMinutes(10), cancellationToken).ConfigureAwait(true);
            // Only a non-empty error parameter counts as a cancelled payment; any other callback
            // moves on to status polling.
            if (query.TryGetValue("error", out var oauthError)
                && !string.IsNullOrEmpty(oauthError))
            {
                _notifications.ShowError("Оплата отменена.");
                return false;
            }

            var paymentSucceeded = false;
            // Without an internal payment ID, polling is skipped and the unconfirmed message
            // follows.
            if (!string.IsNullOrEmpty(paymentId))
            {
                // Up to 30 polls, each after a 2-second delay, so at most about 60 seconds.
                // Non-success HTTP responses are ignored and the next poll follows.
                for (var i = 0; i < 30; i++)
                {
                    await Task.Delay(2000, cancellationToken).ConfigureAwait(true);
                    var statusResponse = await ApiClient.GetAsync($"/api/payment/status/{Uri.EscapeDataString(paymentId)}", cancellationToken)
                        .ConfigureAwait(true);
                    if (statusResponse.IsSuccessStatusCode)
                    {
                        var status = await statusResponse.Content.ReadFromJsonAsync<JsonStatus>(JsonOptions, cancellationToken)
                            .ConfigureAwait(true);
                        if (IsSucceededStatus(status?.status))
                        {
                            paymentSucceeded = true;
                            break;
                        }

                        // A Canceled or Failed status ends polling early with paymentSucceeded
                        // still false.
                        if (IsTerminalFailureStatus(status?.status))
                            break;
                    }
                }
            }

            // The state is refreshed whatever the poll result, so the UI shows whatever the server
            // now holds.
            await _state.RefreshAsync(cancellationToken).ConfigureAwait(true);

            if (paymentSucceeded)
            {
                await _analytics.TrackAsync("subscription_renewed", new Dictionary<string, string>
                {
                    ["plan_id"] = plan.PlanId,
                    ["client"] = "avalonia",
                }, default).ConfigureAwait(true);
                _notifications.ShowInfo("Подписка успешно подключена.");
            }
            else
            {
                // Shown when polling timed out, hit a failure status or was skipped; the method
                // still returns true.
                _notifications.ShowInfo("Оплата принята. Подписка активируется после подтверждения платёжной системой.");
            }

            return true;
        }
        catch (Exception ex)
        {
            _errorHandler.Handle(ex, "покупка подписки");
            return false;
        }
    }

    /// <summary>
    /// Shows the plan picker over the main window and buys the chosen plan; closing the picker
    /// without a choice returns false.
    /// </summary>
    public async Task<bool> ShowPurchaseDialogAsync(
        string? preferredPlanId = null,
        CancellationToken cancellationToken = default)
    {
        if (_state.Plans.Count == 0)
            await _state.SyncAfterLoginAsync(cancellationToken).ConfigureAwait(true);

        await _analytics.TrackAsync("subscription_viewed", new Dictionary<string, string>
        {
            ["client"] = "avalonia",
            ["source"] = "assistant_gate",
        }, default).ConfigureAwait(true);

        SubscriptionPlanDto? selected = null;
        // The owner is the desktop main window; without a classic desktop lifetime or a main
        // window it is null.
        var owner = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        var dialog = new BallotPurchaseWindow([], _state.Plans, _legalOptions, subscriptionsOnly: true);
        // The handler stores the pick, and ShowDialog waits for the window to close, so selected
        // is set by the next check.
        dialog.SubscriptionPlanSelected += plan => selected = plan;
        if (owner != null)
            await dialog.ShowDialog(owner).ConfigureAwait(true);
        else
            dialog.Show();

        if (selected == null)
            return false;

        // A preferred plan ID that exists replaces the user's pick, e.g. picking "month" with
        // preferred "year" buys "year"; an unknown preferred ID keeps the pick.
        if (!string.IsNullOrWhiteSpace(preferredPlanId)
            && !string.Equals(selected.PlanId, preferredPlanId, StringComparison.OrdinalIgnoreCase))
        {
            var preferred = _state.Plans.FirstOrDefault(p =>
                string.Equals(p.PlanId, preferredPlanId, StringComparison.OrdinalIgnoreCase));
            if (preferred != null)
                selected = preferred;
        }

        return await PurchasePlanAsync(selected, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// The cancellation token is not passed on to the consent launcher.
    /// </summary>
    public Task<bool> EnsureLegalConsentBeforePaymentAsync(CancellationToken cancellationToken = default)
        => _legalLauncher.EnsureAcceptedAsync();

    private static bool IsSucceededStatus(string? status)
        => string.Equals(status, "Succeeded", StringComparison.OrdinalIgnoreCase)
           || string.Equals(status, "Succeeded", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Status names are compared ignoring case; any other value, null included, lets polling go on.
    /// </summary>
    private static bool IsTerminalFailureStatus(string? status)
        => string.Equals(status, "Canceled", StringComparison.OrdinalIgnoreCase)
           || string.Equals(status, "Failed", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The lowercase property name matches the JSON field, and the case-insensitive options also
    /// accept other casings.
    /// </summary>
    private sealed class JsonStatus
    {
        public string? status { get; set; }
    }
}
