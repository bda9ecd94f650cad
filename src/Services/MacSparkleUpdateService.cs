/*
 * Checks a Sparkle appcast feed for a newer app version and offers to open its download. Startup
 * scheduling runs the check on a background task after a clamped delay. The check fetches the feed
 * and reads its first item, optionally verifies its signature, and compares the version with the
 * executing assembly. It then asks the user through the message box service and opens the download
 * URL. Progress is exposed as a status and a message that are updated together under a lock, with
 * StatusChanged raised after each change.
 */
using System.Reflection;
using System.Xml.Linq;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Options;
using Microsoft.Extensions.Logging;

namespace ZenveVan.Mac.Services;

/// <summary>
/// Lightweight update check against Sparkle appcast URL (validate + DMG fallback).
/// </summary>
public sealed class MacSparkleUpdateService : IAutoUpdateService
{
    private readonly ZENVEVAN.Core.Options.MacClientOptions _macOptions;
    private readonly UpdatesOptions _updates;
    private readonly IMessageBoxService _messageBox;
    private readonly ISafeLauncherService _safeLauncher;
    private readonly ILogger<MacSparkleUpdateService> _logger;
    /// <summary>
    /// This field and _statusMessage are read and written only under _statusGate, so readers always
    /// see a matching status and message.
    /// </summary>
    private UpdateStatus _currentStatus;
    private readonly object _statusGate = new();
    private string _statusMessage = string.Empty;

    public MacSparkleUpdateService(
        ZENVEVAN.Core.Options.MacClientOptions macOptions,
        UpdatesOptions updates,
        IMessageBoxService messageBox,
        ISafeLauncherService safeLauncher,
        ILogger<MacSparkleUpdateService> logger)
    {
        _macOptions = macOptions;
        _updates = updates;
        _messageBox = messageBox;
        _safeLauncher = safeLauncher;
        _logger = logger;
    }

    public UpdateStatus CurrentStatus
    {
        get { lock (_statusGate) return _currentStatus; }
    }

    public string StatusMessage
    {
        get { lock (_statusGate) return _statusMessage; }
    }

    /// <summary>
    /// True for status values from Checking up to, but not including, UpToDate in the enum's
    /// declared order, so it depends on that order.
    /// </summary>
    public bool IsUpdateBusy => CurrentStatus is >= UpdateStatus.Checking and < UpdateStatus.UpToDate;

    public event EventHandler? StatusChanged;

    public void ScheduleCheckOnStartup()
    {
        // Scheduling needs both the enabled flag and a non-blank feed URL.
        if (!_macOptions.SparkleEnabled)
            return;

        if (string.IsNullOrWhiteSpace(_macOptions.SparkleFeedUrl))
            return;

        _ = Task.Run(async () =>
        {
            try
            {
                // The delay is clamped to 0–300 seconds. For example, 600 becomes a five-minute
                // wait, and a negative value means no delay.
                var delay = Math.Clamp(_updates.CheckDelaySeconds, 0, 300);
                if (delay > 0)
                    await Task.Delay(TimeSpan.FromSeconds(delay)).ConfigureAwait(false);

                await CheckAndApplyUpdatesAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Reached only by exceptions that escape the check, which catches its own
                // failures.
                _logger.LogWarning(ex, "Sparkle update check failed");
                SetStatus(UpdateStatus.Error, "Не удалось проверить обновления");
            }
        });
    }

    public async Task CheckAndApplyUpdatesAsync(CancellationToken cancellationToken = default)
    {
        if (!_macOptions.SparkleEnabled)
            return;

        SetStatus(UpdateStatus.Checking, "Проверка обновлений…");

        try
        {
            // A new client with a 30-second timeout is created and disposed for each check.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            var xml = await http.GetStringAsync(_macOptions.SparkleFeedUrl, cancellationToken).ConfigureAwait(false);
            var doc = System.Xml.Linq.XDocument.Parse(xml);
            XNamespace sparkle = "http://www.andymatuschak.org/xml-namespaces/sparkle";
            // Only the first item in document order is considered; a feed with no item is reported
            // as up to date.
            var item = doc.Descendants("item").FirstOrDefault();
            if (item is null)
            {
                SetStatus(UpdateStatus.UpToDate, "Обновлений нет");
                return;
            }

            // The signature is checked only when RequireSignedAppcast is set. A failure stops the
            // check before any version or URL is used.
            if (_macOptions.RequireSignedAppcast &&
                !SparkleFeedVerifier.TryVerifyEnclosure(item, sparkle, _macOptions.SparklePublicEdKey, out var verifyError))
            {
                _logger.LogError("Appcast signature verification failed: {Reason}", verifyError);
                SetStatus(UpdateStatus.Error, "Подпись обновления не прошла проверку.");
                return;
            }

            // The sparkle version element is preferred over shortVersionString. It must parse as a
            // Version: "2.1.0" works, but "2.1-beta" fails and is reported as an invalid appcast.
            var shortVersion = item.Element(sparkle + "version")?.Value
                               ?? item.Element(sparkle + "shortVersionString")?.Value;
            var downloadUrl = item.Element("enclosure")?.Attribute("url")?.Value;

            if (string.IsNullOrWhiteSpace(shortVersion) || !Version.TryParse(shortVersion, out var remote))
            {
                SetStatus(UpdateStatus.Error, "Некорректный appcast");
                return;
            }

            var current = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
            if (remote <= current)
            {
                SetStatus(UpdateStatus.UpToDate, "Установлена последняя версия");
                return;
            }

            if (string.IsNullOrWhiteSpace(downloadUrl))
                downloadUrl = _updates.Url?.TrimEnd('/') + "/ZenveVan.dmg";

            SetStatus(UpdateStatus.Available, "Доступна версия " + shortVersion);

            // The message box service moves the dialog onto the UI thread itself, so awaiting it
            // from a pool thread works.
            var open = await _messageBox.ShowConfirmationAsync(
                    "Доступна версия " + shortVersion + ". Открыть страницу загрузки?",
                    "Обновление ZenveVan")
                .ConfigureAwait(false);

            if (!open)
            {
                // Declining resets the status to Idle with an empty message.
                SetStatus(UpdateStatus.Idle, string.Empty);
                return;
            }

            _safeLauncher.OpenUrl(downloadUrl);
            SetStatus(UpdateStatus.Idle, "Откройте загруженный DMG и перетащите ZenveVan в Applications.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Update check failed");
            SetStatus(UpdateStatus.Error, ex.Message);
        }
    }

    private void SetStatus(UpdateStatus status, string message)
    {
        lock (_statusGate)
        {
            _currentStatus = status;
            _statusMessage = message;
        }
        // Raised outside the lock on the calling thread, which may be a pool thread, so handlers
        // must move to the UI thread themselves.
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }
}
