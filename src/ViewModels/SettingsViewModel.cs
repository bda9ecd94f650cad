/*
 * Backs a settings screen covering the theme choice, a reset of stored settings, links, update
 * checks and account management through an account client. The constructor stores the injected
 * services, fixes read-only values (API base URL, update feed URL, app version) and subscribes to
 * theme changes. InitializeAsync has to run afterwards to sync the theme picker and load the
 * account. Most account commands follow the same pattern: raise IsAccountLoading, call the client,
 * write the result to AccountStatus, and drop the flag in finally. LoadAccountAsync is the shared
 * refresh path, and it also refreshes the subscription view model.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using ZenveVan.Mac.Services;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Options;
using ZENVEVAN.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Configuration;

namespace ZenveVan.Mac.ViewModels;

public partial class SettingsViewModel : ViewModelBase
{
    private readonly MacThemeService _theme;
    private readonly ILegalDocumentBrowser _legal;
    private readonly LegalUrlsOptions _legalOptions;
    private readonly IConfiguration _configuration;
    private readonly IAutoUpdateService _updates;
    private readonly ISettingsPersistence _settings;
    private readonly IMessageBoxService _messageBox;
    private readonly IUserNotificationService _notifications;
    private readonly ISafeLauncherService _safeLauncher;
    private readonly IAccountLifecycleClient _account;
    private readonly IAuthenticationService _auth;
    private readonly MacSessionCoordinator _session;
    private readonly IDialogService _dialog;
    private readonly SubscriptionViewModel _subscription;

    /// <summary>
    /// The picker's chosen name is applied only when ApplyTheme runs, not on change. It stays
    /// "Auto" until InitializeAsync reads the stored name.
    /// </summary>
    [ObservableProperty]
    private string _selectedTheme = "Auto";

    [ObservableProperty]
    private string _themeDescription = string.Empty;

    /// <summary>
    /// Set by each account command and by LoadAccountAsync, and cleared in a finally block so it
    /// resets even when the awaited call throws.
    /// </summary>
    [ObservableProperty]
    private bool _isAccountLoading;

    [ObservableProperty]
    private string _accountEmail = string.Empty;

    /// <summary>
    /// EmailStatusText derives from this value, but the generated setter does not notify for it, so
    /// LoadAccountAsync raises that change by hand.
    /// </summary>
    [ObservableProperty]
    private bool _emailConfirmed;

    [ObservableProperty]
    private int _ballotBalance;

    [ObservableProperty]
    private string _accountStatus = string.Empty;

    /// <summary>
    /// Bound password inputs that ChangePassword clears only after a successful change, so a failed
    /// attempt keeps them for a retry.
    /// </summary>
    [ObservableProperty]
    private string _currentPassword = string.Empty;

    [ObservableProperty]
    private string _newPassword = string.Empty;

    [ObservableProperty]
    private string _deleteAccountPassword = string.Empty;

    public SettingsViewModel(
        ApiServerOptions api,
        MacThemeService theme,
        ILegalDocumentBrowser legal,
        LegalUrlsOptions legalOptions,
        IConfiguration configuration,
        IAutoUpdateService updates,
        ISettingsPersistence settings,
        IMessageBoxService messageBox,
        IUserNotificationService notifications,
        ISafeLauncherService safeLauncher,
        IAccountLifecycleClient account,
        IAuthenticationService auth,
        MacSessionCoordinator session,
        IDialogService dialog,
        SubscriptionViewModel subscription)
    {
        ApiBaseUrl = api.BaseUrl;
        // A missing configuration key yields an empty string, so the property is never null.
        SparkleFeedUrl = configuration["MacClient:SparkleFeedUrl"] ?? string.Empty;
        AppVersion = typeof(App).Assembly.GetName().Version?.ToString(3) ?? "1.0.9";
        _theme = theme;
        _legal = legal;
        _legalOptions = legalOptions;
        _configuration = configuration;
        _updates = updates;
        _settings = settings;
        _messageBox = messageBox;
        _notifications = notifications;
        _safeLauncher = safeLauncher;
        _account = account;
        _auth = auth;
        _session = session;
        _dialog = dialog;
        _subscription = subscription;
        Sessions = new ObservableCollection<UserSessionInfo>();
        // Keeps the description in step with the theme service whenever it raises ThemeChanged,
        // including changes made outside this view model.
        _theme.ThemeChanged += (_, _) => ThemeDescription = _theme.ThemeDescription;
    }

    public string ApiBaseUrl { get; }

    public string SparkleFeedUrl { get; }

    public string AppVersion { get; }

    public SubscriptionViewModel Subscription => _subscription;

    public ObservableCollection<UserSessionInfo> Sessions { get; }

    /// <summary>
    /// Computed with no backing field; see the manual change notification in LoadAccountAsync.
    /// </summary>
    public string EmailStatusText => EmailConfirmed ? "Email подтверждён" : "Email не подтверждён";

    public string[] Themes => _theme.ThemeOptions;

    public async Task InitializeAsync()
    {
        // The theme is synced before the account load is awaited, so the picker is correct even if
        // the load is slow or fails.
        SelectedTheme = _theme.GetSelectedThemeName();
        ThemeDescription = _theme.ThemeDescription;
        await LoadAccountAsync();
        // On a successful authenticated load, LoadAccountAsync has already refreshed the
        // subscription, so it refreshes twice. When signed out, this call is the only refresh.
        await _subscription.RefreshAsync();
    }

    [RelayCommand]
    private async Task ApplyThemeAsync()
    {
        // The description is read after the await so it reflects the newly applied mode.
        await _theme.SetModeFromNameAsync(SelectedTheme);
        ThemeDescription = _theme.ThemeDescription;
        _notifications.ShowInfo("Тема применена.");
    }

    [RelayCommand]
    private async Task ResetSettingsAsync()
    {
        if (!await _messageBox.ShowConfirmationAsync(
                "Все сохранённые настройки приложения будут сброшены к значениям по умолчанию. Продолжить?",
                "Сброс настроек"))
            return;

        try
        {
            // Stored settings are reset first, then the theme is forced to Auto, then the picker
            // is re-read from the service so they match. Any exception in these steps becomes an
            // error notification rather than escaping the command.
            await _settings.ResetToDefaults();
            await _theme.SetModeAsync(UiThemeMode.Auto);
            SelectedTheme = _theme.GetSelectedThemeName();
            ThemeDescription = _theme.ThemeDescription;
            _notifications.ShowInfo("Настройки сброшены. Перезапустите раздел «Генерация» для обновления полей.");
        }
        catch (Exception ex)
        {
            _notifications.ShowError($"Не удалось сбросить настройки: {ex.Message}");
        }
    }

    [RelayCommand]
    private void OpenOffer() => _legal.OpenOffer();

    [RelayCommand]
    private void OpenPrivacy() => _legal.OpenPrivacy();

    [RelayCommand]
    private void OpenDownload()
    {
        // A null or empty download URL makes the command do nothing.
        var url = _legalOptions.DownloadUrl;
        if (!string.IsNullOrEmpty(url))
            _safeLauncher.OpenUrl(url);
    }

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        await _updates.CheckAndApplyUpdatesAsync();
        // The prompt covers a newer version; "up to date" and a failed check are told here.
        if (_updates.CurrentStatus is UpdateStatus.UpToDate or UpdateStatus.Error)
            _notifications.ShowInfo(_updates.StatusMessage);
    }

    [RelayCommand]
    private async Task RefreshAccountAsync()
    {
        await LoadAccountAsync();
    }

    [RelayCommand]
    private async Task ChangePasswordAsync()
    {
        // The sign-in check comes before the loading flag is touched, so no busy state flickers.
        if (!_auth.IsAuthenticated)
        {
            AccountStatus = "Войдите в аккаунт.";
            return;
        }

        IsAccountLoading = true;
        try
        {
            // On a false result, the inputs are kept. There is no catch, so an exception
            // propagates after finally clears the flag.
            var ok = await _account.ChangePasswordAsync(CurrentPassword, NewPassword);
            AccountStatus = ok ? "Пароль изменён." : "Не удалось сменить пароль.";
            if (ok)
            {
                CurrentPassword = string.Empty;
                NewPassword = string.Empty;
            }
        }
        finally
        {
            IsAccountLoading = false;
        }
    }

    [RelayCommand]
    private async Task ResendVerificationAsync()
    {
        IsAccountLoading = true;
        try
        {
            var ok = await _account.ResendEmailVerificationAsync();
            AccountStatus = ok ? "Письмо отправлено." : "Не удалось отправить письмо.";
        }
        finally
        {
            IsAccountLoading = false;
        }
    }

    [RelayCommand]
    private async Task RevokeSessionAsync(UserSessionInfo? session)
    {
        // A null parameter or the current session returns without a prompt, so the session in use
        // can never be revoked here.
        if (session == null || session.IsCurrent) return;
        if (!await _messageBox.ShowConfirmationAsync($"Завершить сессию «{session.DisplayDeviceName}»?", "Сессии"))
            return;

        IsAccountLoading = true;
        try
        {
            var ok = await _account.RevokeSessionAsync(session.Id);
            AccountStatus = ok ? "Сессия завершена." : "Не удалось завершить сессию.";
            // On success the list is reloaded so the revoked entry disappears. LoadAccountAsync
            // then writes its own account message over AccountStatus.
            if (ok) await LoadAccountAsync();
        }
        finally
        {
            IsAccountLoading = false;
        }
    }

    [RelayCommand]
    private async Task LogoutEverywhereAsync()
    {
        if (!await _messageBox.ShowConfirmationAsync("Завершить все сессии на всех устройствах, включая это?", "Сессии"))
            return;

        IsAccountLoading = true;
        try
        {
            var ok = await _account.LogoutEverywhereAsync();
            // On failure the method returns before the local logout, leaving this device signed
            // in.
            if (!ok)
            {
                AccountStatus = "Не удалось завершить сессии.";
                return;
            }

            AccountStatus = "Все сессии завершены.";
            // The local sign-out happens only after the server confirms that all sessions ended.
            await _session.LogoutAsync();
        }
        finally
        {
            IsAccountLoading = false;
        }
    }

    [RelayCommand]
    private async Task ExportDataAsync()
    {
        IsAccountLoading = true;
        try
        {
            var json = await _account.ExportDataJsonAsync();
            // A null payload means the client gave no export, and nothing is shown or saved.
            if (json == null)
            {
                AccountStatus = "Экспорт недоступен. Подтвердите email и legal-согласие.";
                return;
            }

            var path = await _dialog.SaveFileDialogAsync(
                "JSON (*.json)|*.json",
                $"aiyalp-export_{DateTime.Now:yyyyMMdd_HHmm}.json");
            // A null or blank path is treated as a cancelled dialog, and no file is written.
            if (string.IsNullOrWhiteSpace(path))
            {
                AccountStatus = "Сохранение отменено.";
                return;
            }

            // WriteAllTextAsync replaces any existing file at the chosen path.
            await System.IO.File.WriteAllTextAsync(path, json);
            AccountStatus = $"Данные сохранены: {path}";
        }
        finally
        {
            IsAccountLoading = false;
        }
    }

    [RelayCommand]
    private async Task RequestDeletionAsync()
    {
        // A blank password is rejected before the confirmation prompt is shown.
        if (string.IsNullOrWhiteSpace(DeleteAccountPassword))
        {
            AccountStatus = "Введите пароль для подтверждения удаления.";
            return;
        }

        if (!await _messageBox.ShowConfirmationAsync(
                "На email будет отправлено письмо с подтверждением удаления аккаунта. Продолжить?",
                "Удаление аккаунта"))
            return;

        IsAccountLoading = true;
        try
        {
            var ok = await _account.RequestAccountDeletionAsync(DeleteAccountPassword);
            // The password is cleared whether the request succeeded or not, so a retry means
            // typing it again.
            DeleteAccountPassword = string.Empty;
            AccountStatus = ok
                ? "Письмо с подтверждением удаления отправлено."
                : "Не удалось запросить удаление. Проверьте пароль.";
        }
        finally
        {
            IsAccountLoading = false;
        }
    }

    private async Task LoadAccountAsync()
    {
        // When signed out, only the status changes; previously loaded email, balance and sessions
        // stay on screen.
        if (!_auth.IsAuthenticated)
        {
            AccountStatus = "Войдите в аккаунт.";
            return;
        }

        IsAccountLoading = true;
        try
        {
            var profile = await _account.GetProfileAsync();
            // A null profile leaves the earlier values in place, and the status below still uses
            // the existing EmailConfirmed.
            if (profile != null)
            {
                AccountEmail = profile.Email;
                EmailConfirmed = profile.EmailConfirmed;
                BallotBalance = profile.BallotBalance;
                OnPropertyChanged(nameof(EmailStatusText));
            }

            // The list is emptied before the fetch, then filled in the order the client returns.
            Sessions.Clear();
            var sessions = await _account.GetSessionsAsync();
            foreach (var s in sessions)
                Sessions.Add(s);

            AccountStatus = EmailConfirmed
                ? "Аккаунт активен."
                : "Подтвердите email для оплаты и генерации.";
            await _subscription.RefreshAsync();
        }
        catch (Exception ex)
        {
            AccountStatus = "Не удалось загрузить данные аккаунта.";
            _notifications.ShowError(ex.Message);
        }
        finally
        {
            IsAccountLoading = false;
        }
    }
}
