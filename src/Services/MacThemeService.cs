/*
 * Chooses Avalonia's light or dark theme from a saved mode: Light, Dark, or Auto, which follows a
 * dark-hours schedule from UiThemeOptions. StartAsync loads the saved mode, applies it and starts
 * a timer that re-applies the schedule while the mode is Auto. Changes are persisted under one
 * settings key, and ThemeChanged is raised each time a variant is applied on the UI thread and
 * again after a mode change is saved.
 */
using Avalonia.Styling;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Options;
using ZENVEVAN.Core.Services;

namespace ZenveVan.Mac.Services;

/// <summary>Темы оформления для Avalonia.</summary>
public sealed class MacThemeService : IDisposable
{
    private const string SettingsKey = "UiThemeMode";

    private readonly ISettingsPersistence _settings;
    private readonly UiThemeOptions _options;
    private readonly Timer _timer;

    private UiThemeMode _mode;

    public MacThemeService(ISettingsPersistence settings, UiThemeOptions options)
    {
        _settings = settings;
        _options = options;
        // The timer is created stopped and runs only after StartAsync; a tick does nothing unless
        // the mode is Auto.
        _timer = new Timer(_ =>
        {
            if (_mode == UiThemeMode.Auto)
                ApplyForCurrentTime();
        }, null, Timeout.Infinite, Timeout.Infinite);
    }

    public event EventHandler? ThemeChanged;

    public UiThemeMode Mode => _mode;

    public string[] ThemeOptions { get; } = ["Auto", "Light", "Dark"];

    /// <summary>
    /// The Auto text uses whole hours from options, e.g. start 20 and end 7 give "Авто (20:00–7:00
    /// — тёмная)".
    /// </summary>
    public string ThemeDescription => _mode switch
    {
        UiThemeMode.Light => "Светлая тема",
        UiThemeMode.Dark => "Тёмная тема",
        _ => $"Авто ({_options.DarkStartHour}:00–{_options.DarkEndHour}:00 — тёмная)",
    };

    /// <summary>
    /// Call this before relying on Mode; until then the mode is the enum default and no theme has
    /// been applied.
    /// </summary>
    public async Task StartAsync()
    {
        await _settings.LoadAsync().ConfigureAwait(false);
        _mode = ParseMode(_settings.Get<string>(SettingsKey));
        ApplyForMode();

        // The check interval is at least one minute, so 0 or a negative setting becomes one
        // minute.
        var interval = TimeSpan.FromMinutes(Math.Max(1, _options.CheckIntervalMinutes));
        _timer.Change(interval, interval);
    }

    /// <summary>
    /// The theme is applied before saving, so a failing save does not undo the visible change.
    /// </summary>
    public async Task SetModeAsync(UiThemeMode mode)
    {
        _mode = mode;
        ApplyForMode();
        // No ConfigureAwait(false): ThemeChanged is raised on the caller's (UI) thread, where its
        // handlers update bound properties.
        await _settings.LoadAsync();
        _settings.Set(SettingsKey, mode.ToString());
        await _settings.SaveAsync();
        ThemeChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task SetModeFromNameAsync(string themeName)
    {
        // Names are matched ignoring case, and anything other than Light or Dark, including "Auto"
        // or a typo, selects Auto.
        var mode = themeName.Equals("Light", StringComparison.OrdinalIgnoreCase)
            ? UiThemeMode.Light
            : themeName.Equals("Dark", StringComparison.OrdinalIgnoreCase)
                ? UiThemeMode.Dark
                : UiThemeMode.Auto;
        await SetModeAsync(mode).ConfigureAwait(false);
    }

    public string GetSelectedThemeName() => _mode switch
    {
        UiThemeMode.Light => "Light",
        UiThemeMode.Dark => "Dark",
        _ => "Auto",
    };

    /// <summary>
    /// Uses local time; whether an hour counts as dark, including ranges across midnight, is
    /// decided by ThemeSchedule.IsDarkAt.
    /// </summary>
    public void ApplyForCurrentTime()
    {
        var isDark = ThemeSchedule.IsDarkAt(DateTime.Now, _options.DarkStartHour, _options.DarkEndHour);
        Apply(isDark ? ThemeVariant.Dark : ThemeVariant.Light);
    }

    /// <summary>
    /// Does nothing when no Avalonia application exists yet. Otherwise it re-posts itself to the UI
    /// thread when called elsewhere, so the theme and ThemeChanged always happen on that thread.
    /// </summary>
    public void Apply(ThemeVariant variant)
    {
        if (Avalonia.Application.Current == null)
            return;
        // StartAsync resumes and the Auto timer fires off the UI thread; the theme is set on it.
        if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() => Apply(variant));
            return;
        }

        Avalonia.Application.Current.RequestedThemeVariant = variant;
        ThemeChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Stops further timer ticks.
    /// </summary>
    public void Dispose() => _timer.Dispose();

    private void ApplyForMode()
    {
        switch (_mode)
        {
            case UiThemeMode.Light:
                Apply(ThemeVariant.Light);
                break;
            case UiThemeMode.Dark:
                Apply(ThemeVariant.Dark);
                break;
            default:
                ApplyForCurrentTime();
                break;
        }
    }

    /// <summary>
    /// A missing, blank or unrecognised stored value falls back to Auto, so a bad setting never
    /// blocks startup.
    /// </summary>
    private static UiThemeMode ParseMode(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return UiThemeMode.Auto;

        return Enum.TryParse<UiThemeMode>(value, ignoreCase: true, out var mode) ? mode : UiThemeMode.Auto;
    }
}
