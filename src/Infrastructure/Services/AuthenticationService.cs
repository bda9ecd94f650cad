using System.Net;
using Microsoft.Extensions.Logging;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Options;
using ZENVEVAN.Infrastructure.Http;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>
/// Вход по паролю и через Яндекс, регистрация и восстановление сессии. Токены хранит
/// <see cref="AuthSessionStore"/>; неудачный вход бросает исключение с текстом сервера.
/// </summary>
public sealed class AuthenticationService(
    ApiClient api,
    AuthSessionStore sessions,
    ISafeLauncherService launcher,
    ApiServerOptions apiOptions,
    ILogger<AuthenticationService> logger) : IAuthenticationService
{
    /// <summary>Loopback address the Yandex sign-in page returns to.</summary>
    private const int YandexCallbackPort = 7890;
    private const string YandexCallbackPath = "/signin-yandex";
    private static readonly TimeSpan YandexTimeout = TimeSpan.FromMinutes(5);

    private sealed record UserDto(Guid Id, string Email);

    private sealed record AuthResponse(string AccessToken, string RefreshToken, UserDto User);

    /// <summary>
    /// Only checks that a session is held in memory, not that the server still accepts it.
    /// </summary>
    public bool IsAuthenticated => sessions.Current is not null;

    public string? UserEmail => sessions.Current?.Email;

    public async Task<bool> TryRestorePersistedSessionAsync()
    {
        var saved = await sessions.LoadPersistedAsync().ConfigureAwait(false);
        // Without a refresh token there is nothing to renew, so no request is sent.
        if (saved is null || string.IsNullOrEmpty(saved.RefreshToken))
            return false;
        try
        {
            // The refresh answer replaces both tokens, so the old refresh token is no longer kept.
            var response = await api.PostAsync<AuthResponse>("/api/auth/refresh", new { refreshToken = saved.RefreshToken })
                .ConfigureAwait(false);
            await StoreAsync(response).ConfigureAwait(false);
            return true;
        }
        catch (HttpRequestException ex) when (ex.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                                                  or HttpStatusCode.BadRequest)
        {
            // The server no longer knows the token: forget it, the user signs in again.
            await sessions.SetAsync(null).ConfigureAwait(false);
            return false;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Offline: the saved tokens stay for the next start.
            logger.LogWarning(ex, "Session restore failed");
            return false;
        }
    }

    /// <summary>
    /// Every failure, including being offline, gives false. The session is left as it is.
    /// </summary>
    public async Task<bool> ValidateCurrentUserAsync()
    {
        if (sessions.Current is null)
            return false;
        try
        {
            await api.GetAsync<UserDto>("/api/account/me").ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            logger.LogWarning(ex, "Session validation failed");
            return false;
        }
    }

    /// <summary>
    /// Local only: the server is not told.
    /// </summary>
    public Task LogoutAsync() => sessions.SetAsync(null);

    /// <summary>
    /// Never returns false: a failure throws with the text to show the user.
    /// </summary>
    public async Task<bool> LoginAsync(string email, string password)
    {
        var response = await CallAsync(() =>
            api.PostAsync<AuthResponse>("/api/auth/login", new { email = email.Trim(), password })).ConfigureAwait(false);
        await StoreAsync(response).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Registering does not sign the user in. The response body is discarded.
    /// </summary>
    public async Task<bool> RegisterAsync(string email, string password, string fullName)
    {
        await CallAsync(() => api.PostAsync<object>("/api/auth/register", new { email = email.Trim(), password, fullName }))
            .ConfigureAwait(false);
        return true;
    }

    public async Task<bool> LoginWithYandexAsync()
    {
        // A fresh random value for each attempt. The check below rejects a callback that did not
        // come from this attempt.
        var state = Guid.NewGuid().ToString("N");
        IReadOnlyDictionary<string, string> callback;
        // The listener starts before the browser opens, so the redirect always finds it.
        await using (var listener = new DesktopOAuthLoopbackListener(YandexCallbackPort, YandexCallbackPath))
        {
            try
            {
                // Binding fails when another program holds the fixed port.
                listener.StartListening();
            }
            catch (HttpListenerException ex)
            {
                throw new InvalidOperationException("Не удалось начать вход через Яндекс: порт занят другим приложением.", ex);
            }
            // The state is hex digits only, so it needs no escaping.
            var url = $"{apiOptions.BaseUrl.TrimEnd('/')}/oauth/yandex/authorize" +
                      $"?redirect_uri={Uri.EscapeDataString(listener.RedirectUri)}&state={state}";
            launcher.OpenUrl(url);
            try
            {
                // Only the timeout ends the wait; there is no outside cancellation.
                callback = await listener.WaitForCallbackAsync(YandexTimeout, CancellationToken.None).ConfigureAwait(false);
            }
            catch (TimeoutException ex)
            {
                throw new TimeoutException("Вход через Яндекс не завершён: время ожидания истекло.", ex);
            }
        }

        // The provider reports a refusal or an error through this parameter.
        if (callback.TryGetValue("error", out var error) && !string.IsNullOrEmpty(error))
            throw new InvalidOperationException("Вход через Яндекс отменён.");
        // The state must match before the code is trusted.
        if (!callback.TryGetValue("state", out var returnedState) || returnedState != state ||
            !callback.TryGetValue("code", out var code) || string.IsNullOrEmpty(code))
            throw new InvalidOperationException("Яндекс вернул неверный ответ. Повторите вход.");

        // The server, not the client, exchanges the one-time code.
        var response = await CallAsync(() => api.PostAsync<AuthResponse>("/api/auth/yandex", new { code }))
            .ConfigureAwait(false);
        await StoreAsync(response).ConfigureAwait(false);
        return true;
    }

    private Task StoreAsync(AuthResponse response) =>
        sessions.SetAsync(new AuthSessionStore.Session
        {
            AccessToken = response.AccessToken,
            RefreshToken = response.RefreshToken,
            UserId = response.User.Id,
            Email = response.User.Email
        });

    /// <summary>Turns a failed call into an exception whose message is the text to show the user.</summary>
    private static async Task<T> CallAsync<T>(Func<Task<T>> call)
    {
        try
        {
            return await call().ConfigureAwait(false);
        }
        catch (HttpRequestException ex) when (ex.StatusCode is null)
        {
            throw new HttpRequestException("Сервер недоступен. Проверьте подключение к интернету.", ex);
        }
        catch (HttpRequestException ex)
        {
            // A message with ": " is taken to carry the server's text, which ApiClient.UserMessage
            // extracts. Otherwise only the code is shown. The status is non-null here because the
            // null case is caught above.
            var text = ex.Message.Contains(": ")
                ? ApiClient.UserMessage(ex)
                : $"Сервер отклонил запрос (код {(int)ex.StatusCode!}).";
            // The status code is kept, so callers can still branch on it.
            throw new HttpRequestException(text, ex, ex.StatusCode);
        }
        catch (TaskCanceledException ex)
        {
            // HttpClient reports its own timeout as TaskCanceledException.
            throw new TimeoutException("Сервер не ответил вовремя. Повторите попытку.", ex);
        }
    }
}
