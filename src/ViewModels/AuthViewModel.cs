/*
 * Drives a sign-in screen with three tabs (login, registration and password reset), each run as an
 * async command against the authentication or account services. Every command clears ErrorMessage,
 * validates input where needed, sets IsLoading for the duration of the call and reports the
 * outcome through ErrorMessage. A successful login raises Authenticated, and Cancel raises
 * Cancelled. The constructor starts loading the remembered email and checks the API host against
 * the configured trusted hosts, which may show a domain warning.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Options;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace ZenveVan.Mac.ViewModels;

public partial class AuthViewModel : ViewModelBase
{
    private static readonly Regex EmailRegex = new(
        @"^[^@\s]+@[^@\s]+\.[^@\s]+$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private readonly IAuthenticationService _auth;
    private readonly IAccountLifecycleClient _accountLifecycle;
    private readonly IProductAnalyticsTracker _analytics;
    private readonly ISettingsPersistence _settings;
    private readonly ApiServerOptions _apiOptions;
    private readonly ILogger<AuthViewModel> _logger;

    [ObservableProperty]
    private string _email = string.Empty;

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private string _fullName = string.Empty;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    /// <summary>
    /// Values 0, 1 and 2 select the login, registration and reset tabs, which the Is…Tab properties
    /// expose.
    /// </summary>
    [ObservableProperty]
    private int _selectedTab;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _rememberMe = true;

    /// <summary>
    /// Only CheckApiDomain sets this, during construction, and nothing here clears it.
    /// </summary>
    [ObservableProperty]
    private bool _showDomainWarning;

    [ObservableProperty]
    private string _domainWarningText = string.Empty;

    public AuthViewModel(
        IAuthenticationService auth,
        IAccountLifecycleClient accountLifecycle,
        IProductAnalyticsTracker analytics,
        ISettingsPersistence settings,
        ApiServerOptions apiOptions,
        ILogger<AuthViewModel> logger)
    {
        _auth = auth;
        _accountLifecycle = accountLifecycle;
        _analytics = analytics;
        _settings = settings;
        _apiOptions = apiOptions;
        _logger = logger;
        // Fire-and-forget: the constructor cannot await. An email typed before the load finishes
        // is kept; a failed load is never observed.
        _ = LoadRememberedEmailAsync();
        CheckApiDomain();
    }

    public event Action? Authenticated;
    public event Action? Cancelled;

    /// <summary>
    /// The Email check runs after the load, so a value the user has already typed is not
    /// overwritten.
    /// </summary>
    private async Task LoadRememberedEmailAsync()
    {
        await _settings.LoadAsync();
        if (string.IsNullOrEmpty(Email))
            Email = _settings.Get<string>("RememberedEmail") ?? string.Empty;
    }

    private void CheckApiDomain()
    {
        // A BaseUrl that does not parse as an absolute URI shows no warning at all.
        if (!Uri.TryCreate(_apiOptions.BaseUrl, UriKind.Absolute, out var uri))
            return;
        var trusted = _apiOptions.TrustedHosts;
        if (trusted is null || !trusted.Any(h =>
                uri.Host.Equals(h, StringComparison.OrdinalIgnoreCase)))
        {
            ShowDomainWarning = true;
            DomainWarningText = $"API: {uri.Host}. Убедитесь, что это официальный сервер ZenveVan.";
        }
    }

    [RelayCommand]
    private async Task LoginAsync()
    {
        ErrorMessage = string.Empty;
        // Validation fails before IsLoading is set, so no busy state flickers on bad input.
        if (!EmailRegex.IsMatch(Email))
        {
            ErrorMessage = "Введите корректный email.";
            return;
        }

        IsLoading = true;
        try
        {
            // A false result from the service is told to the user like a refused password.
            if (await _auth.LoginAsync(Email, Password))
            {
                // The email is saved only after a successful login; with RememberMe unticked an
                // earlier saved value is cleared.
                _settings.Set("RememberedEmail", RememberMe ? Email : string.Empty);
                await _settings.SaveAsync();

                // The analytics task is discarded, so Authenticated fires without waiting for
                // tracking, and a tracking failure goes unnoticed.
                _ = _analytics.TrackAsync("login", new Dictionary<string, string>
                {
                    ["method"] = "password",
                    ["client"] = "avalonia",
                });
                // Raised only after the remembered email has been saved.
                Authenticated?.Invoke();
            }
            else
            {
                ErrorMessage = "Неверный email или пароль.";
            }
        }
        catch (Exception ex)
        {
            // The exception text is shown to the user as it is; finally resets IsLoading on every
            // path.
            ErrorMessage = ex.Message;
            _logger.LogWarning(ex, "Login failed");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RegisterAsync()
    {
        ErrorMessage = string.Empty;
        // Only length is checked here, with at least 6 characters: "abc12" is rejected and
        // "abc123" passes.
        if (!EmailRegex.IsMatch(Email) || Password.Length < 6)
        {
            ErrorMessage = "Email и пароль (мин. 6 символов, цифра, строчная буква).";
            return;
        }

        IsLoading = true;
        try
        {
            // A blank or whitespace-only full name falls back to the email as the display name.
            var name = string.IsNullOrWhiteSpace(FullName) ? Email : FullName;
            if (await _auth.RegisterAsync(Email, Password, name))
            {
                _ = _analytics.TrackAsync("registration", new Dictionary<string, string>
                {
                    ["method"] = "password",
                    ["client"] = "avalonia",
                });
                ErrorMessage = "Аккаунт создан. Подтвердите email из письма и войдите.";
                // Switching to the login tab keeps the success message visible, because
                // ErrorMessage is cleared only when the next command starts.
                SelectedTab = 0;
            }
            else
            {
                ErrorMessage = "Регистрация не завершена. Повторите попытку.";
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task YandexLoginAsync()
    {
        ErrorMessage = string.Empty;
        IsLoading = true;
        try
        {
            // A false result raises no event and sets no message, so the form stays as it was.
            if (await _auth.LoginWithYandexAsync())
            {
                _ = _analytics.TrackAsync("login", new Dictionary<string, string>
                {
                    ["method"] = "yandex",
                    ["client"] = "avalonia",
                });
                Authenticated?.Invoke();
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void Cancel() => Cancelled?.Invoke();

    [RelayCommand]
    private async Task ForgotPasswordAsync()
    {
        ErrorMessage = string.Empty;
        if (!EmailRegex.IsMatch(Email))
        {
            ErrorMessage = "Введите корректный email.";
            return;
        }

        IsLoading = true;
        try
        {
            var sent = await _accountLifecycle.ForgotPasswordAsync(Email);
            // The success text is the same whether or not the address has an account.
            ErrorMessage = sent
                ? "Если email зарегистрирован, письмо для сброса пароля отправлено."
                : "Не удалось отправить запрос.";
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            _logger.LogWarning(ex, "Forgot password failed");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Called by the generated SelectedTab setter, so bindings to the computed tab flags refresh
    /// along with it.
    /// </summary>
    partial void OnSelectedTabChanged(int value)
    {
        OnPropertyChanged(nameof(IsLoginTab));
        OnPropertyChanged(nameof(IsRegisterTab));
        OnPropertyChanged(nameof(IsForgotPasswordTab));
    }

    /// <summary>
    /// Computed from SelectedTab and kept fresh only by the notifications in OnSelectedTabChanged.
    /// </summary>
    public bool IsLoginTab => SelectedTab == 0;
    public bool IsRegisterTab => SelectedTab == 1;
    public bool IsForgotPasswordTab => SelectedTab == 2;
}
