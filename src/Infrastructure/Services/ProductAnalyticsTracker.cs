/*
 * Posts events as a name plus properties. SendAsync turns every failure into a debug log and
 * reports success as a bool, and TrackOnceAsync stores its flag only when that bool is true, so a
 * failed send is tried again on the next call.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Infrastructure.Http;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>
/// Отправляет события продуктовой аналитики на сервер. Ошибки только пишутся в журнал;
/// флаг «уже отправлено» для TrackOnceAsync хранится в настройках и ставится после успешной отправки.
/// </summary>
public sealed class ProductAnalyticsTracker(ApiClient api, ISettingsPersistence settings, ILogger<ProductAnalyticsTracker> logger)
    : IProductAnalyticsTracker
{
    /// <summary>
    /// Serialises TrackOnceAsync, so two concurrent calls with the same key cannot both see the
    /// flag unset and send twice.
    /// </summary>
    private readonly SemaphoreSlim _once = new(1, 1);

    public async Task TrackAsync(string eventName, IReadOnlyDictionary<string, string> properties, CancellationToken cancellationToken = default) =>
        await SendAsync(eventName, properties, cancellationToken).ConfigureAwait(false);

    public async Task TrackOnceAsync(string onceKey, string eventName, IReadOnlyDictionary<string, string> properties)
    {
        try
        {
            await _once.WaitAsync().ConfigureAwait(false);
            try
            {
                await settings.LoadAsync().ConfigureAwait(false);
                // A missing or unreadable flag reads as false, which means the event has not been
                // sent yet.
                if (settings.Get<bool>(onceKey))
                    return;
                if (!await SendAsync(eventName, properties, CancellationToken.None).ConfigureAwait(false))
                    return;
                settings.Set(onceKey, true);
                await settings.SaveAsync().ConfigureAwait(false);
            }
            finally
            {
                _once.Release();
            }
        }
        catch (Exception ex)
        {
            // Catches failures while loading or saving settings. If only the save fails, the flag
            // is set in memory but not on disk, so the event may be sent again after a restart.
            logger.LogDebug(ex, "Analytics once-flag {Key} not stored", onceKey);
        }
    }

    /// <summary>
    /// The invariant culture makes 1234.5 go out with a dot, never a comma, whatever the user's
    /// locale is.
    /// </summary>
    public async Task TrackPaymentSuccessAsync(int ballots, decimal amountRub, CancellationToken cancellationToken) =>
        await SendAsync("payment_success", new Dictionary<string, string>
        {
            ["ballots"] = ballots.ToString(CultureInfo.InvariantCulture),
            ["amount_rub"] = amountRub.ToString(CultureInfo.InvariantCulture),
            ["client"] = "avalonia"
        }, cancellationToken).ConfigureAwait(false);

    private async Task<bool> SendAsync(string eventName, IReadOnlyDictionary<string, string> properties, CancellationToken ct)
    {
        try
        {
            await api.PostAsync("/api/analytics/events", new { name = eventName, properties }, ct).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Analytics event {Event} not sent", eventName);
            return false;
        }
    }
}
