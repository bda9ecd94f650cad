/*
 * Keeps the user's point balance and buys point packages through a browser payment. A purchase
 * posts the package to the payment API and opens the returned payment page. It then waits for the
 * browser to call a local loopback address and polls the payment status for about a minute before
 * refreshing the balance from the points service. Balance changes reach the UI through
 * BalanceChanged. Failures go to the error handler, and network work runs inside busy scopes.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using ZENVEVAN.Core.DTO;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Infrastructure.Services;
using Microsoft.Extensions.Logging;

namespace ZenveVan.Mac.Services;

/// <summary>Баланс и after-the-fact покупка баллов для Avalonia (Windows/macOS).</summary>
public sealed class MacBallotUiService : IBallotUiService
{
    private readonly IBallotService _ballotService;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly BallotSystemOptions _options;
    private readonly IUserNotificationService _notificationService;
    private readonly ILogger<MacBallotUiService> _logger;
    private readonly IErrorHandler _errorHandler;
    private readonly ICurrentUserAccessor _currentUserAccessor;
    private readonly IAppNetworkState _networkState;
    private readonly ISafeLauncherService _safeLauncher;
    private readonly IProductAnalyticsTracker _analytics;
    private int _balance;

    public MacBallotUiService(
        IBallotService ballotService,
        IHttpClientFactory httpClientFactory,
        BallotSystemOptions options,
        IUserNotificationService notificationService,
        ILogger<MacBallotUiService> logger,
        IErrorHandler errorHandler,
        ICurrentUserAccessor currentUserAccessor,
        IAppNetworkState networkState,
        ISafeLauncherService safeLauncher,
        IProductAnalyticsTracker analytics)
    {
        _ballotService = ballotService;
        _httpClientFactory = httpClientFactory;
        _options = options;
        _notificationService = notificationService;
        _logger = logger;
        _errorHandler = errorHandler;
        _currentUserAccessor = currentUserAccessor;
        _networkState = networkState;
        _safeLauncher = safeLauncher;
        _analytics = analytics;
        // Packages keep their configured order, and null options give an empty list. Example: an
        // empty Title with 100 points at 299 rubles gives the label "Пакет: 100 баллов — 299 ₽".
        // The price is formatted with no decimals in the current culture.
        AvailablePackages = _options.PurchasePackages?
            .Select(p =>
            {
                var label = string.IsNullOrWhiteSpace(p.Title) ? "Пакет" : p.Title;
                return new BallotPackage(p.Ballots, p.PriceRub,
                    $"{label}: {p.Ballots} баллов — {p.PriceRub:0} ₽");
            })
            .ToList() ?? new List<BallotPackage>();
    }

    public int Balance
    {
        get => _balance;
        private set
        {
            // Equal values raise nothing, so repeated refreshes with an unchanged balance don't
            // notify listeners again.
            if (_balance != value)
            {
                _balance = value;
                BalanceChanged?.Invoke(this, value);
            }
        }
    }

    public event EventHandler<int>? BalanceChanged;

    public IReadOnlyList<BallotPackage> AvailablePackages { get; }

    /// <summary>
    /// A named client is created on each access; the relative paths used below need that
    /// registration to supply a base address.
    /// </summary>
    private HttpClient ApiClient => _httpClientFactory.CreateClient("ApiClient");

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        using var busyScope = _networkState.BeginBusy();
        try
        {
            var userId = _currentUserAccessor.GetRequiredUserId();
            Balance = await _ballotService.GetBalanceAsync(userId, cancellationToken);
        }
        catch (Exception ex)
        {
            // On failure the previous balance stays and no exception escapes, so callers such as
            // the purchase flow carry on.
            _errorHandler.Handle(ex, "обновление баланса");
        }
    }

    public Task<bool> ShowPurchaseDialogAsync(CancellationToken cancellationToken = default)
    {
        // With no packages nothing is bought; otherwise the first configured package is bought
        // directly, with no choice offered.
        if (AvailablePackages.Count <= 0)
            return Task.FromResult(false);

        return PurchasePackageAsync(AvailablePackages[0], cancellationToken);
    }

    public async Task<bool> PurchasePackageAsync(BallotPackage package, CancellationToken cancellationToken = default)
    {
        // The busy scope covers the whole try and catch, including the nested busy scope of the
        // balance refresh.
        using (_networkState.BeginBusy())
        try
        {
            var request = new { ballots = package.Ballots, amountRub = package.PriceRub };
            using var createResponse = await ApiClient.PostAsJsonAsync("/api/payment/create", request, cancellationToken);

            if (!createResponse.IsSuccessStatusCode)
            {
                var error = await createResponse.Content.ReadAsStringAsync(cancellationToken);
                // The response body is shown only if it is JSON with a message field; otherwise
                // the generic text is used.
                _notificationService.ShowError(TryReadError(error) ?? "Не удалось создать платёж.");
                return false;
            }

            var result = await createResponse.Content.ReadFromJsonAsync<PaymentResult>(JsonOptions, cancellationToken);
            // A payment URL is required because the flow continues in the browser, so a success
            // flag without one still counts as failure.
            if (result is not { Success: true } || string.IsNullOrEmpty(result.PaymentUrl))
            {
                _notificationService.ShowError(result?.ErrorMessage ?? "Платёж недоступен.");
                return false;
            }

            // The analytics task is discarded, so its failure or delay doesn't affect the
            // purchase.
            _ = _analytics.TrackAsync("payment_started", new Dictionary<string, string>
            {
                ["ballots"] = package.Ballots.ToString(),
                ["amount_rub"] = package.PriceRub.ToString("0", CultureInfo.InvariantCulture),
                ["client"] = "avalonia"
            });

            // The listener on port 7891 starts before the browser opens, so an early redirect
            // isn't missed; await using disposes it on every exit path.
            await using var listener = new DesktopOAuthLoopbackListener(7891, "/signin-payment");
            listener.StartListening();
            _safeLauncher.OpenUrl(result.PaymentUrl);

            var callback = await listener.WaitForCallbackAsync(TimeSpan.FromMinutes(10), cancellationToken);
            // Only an error parameter with a value counts as cancellation; any other callback
            // moves on to confirmation.
            if (callback.TryGetValue("error", out var cbError) && !string.IsNullOrEmpty(cbError))
            {
                _notificationService.ShowError("Оплата отменена.");
                return false;
            }

            // Polls every 2 seconds up to 30 times, about 60 seconds in all; failed responses and
            // other statuses simply wait for the next round. Without a payment id no polling
            // happens and the outcome stays unconfirmed.
            var paymentId = result.PaymentId;
            var succeeded = false;
            if (!string.IsNullOrEmpty(paymentId))
            {
                for (var i = 0; i < 30; i++)
                {
                    await Task.Delay(2000, cancellationToken);
                    using var statusResponse = await ApiClient.GetAsync(
                        "/api/payment/status/" + Uri.EscapeDataString(paymentId), cancellationToken);

                    if (statusResponse.IsSuccessStatusCode)
                    {
                        var status = await statusResponse.Content.ReadFromJsonAsync<JsonStatus>(JsonOptions, cancellationToken);
                        if (string.Equals(status?.status, "Succeeded", StringComparison.OrdinalIgnoreCase))
                        {
                            succeeded = true;
                            break;
                        }
                    }
                }
            }

            // The balance is refreshed whether or not payment was confirmed, and the method
            // returns true either way; only the success analytics and the message differ.
            await RefreshAsync(cancellationToken);
            if (succeeded)
            {
                await _analytics.TrackPaymentSuccessAsync(package.Ballots, package.PriceRub, cancellationToken);
            }

            _notificationService.ShowInfo(succeeded
                ? "Оплата прошла успешно."
                : "Оплата принята. Баланс обновится после подтверждения.");
            return true;
        }
        catch (Exception ex)
        {
            // Any exception, cancellation during the wait or polling included, ends here, is
            // logged and shown, and returns false.
            _errorHandler.Handle(ex, "покупка баллов");
            return false;
        }
    }

    /// <summary>
    /// Returns null when the body isn't JSON, has no message property, or has a non-string message,
    /// because GetString throws in that case and the catch handles it.
    /// </summary>
    private static string? TryReadError(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("message", out var msg) ? msg.GetString() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Case-insensitive names let the lowercase status property match a "Status" field.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private sealed class JsonStatus
    {
        public string? status { get; set; }
    }
}
