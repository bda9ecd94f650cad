using Microsoft.Extensions.Logging;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Infrastructure.Http;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>
/// Операции с аккаунтом на сервере. Методы с bool отвечают false, если сервер отказал
/// или недоступен; выход на сервере при ошибке бросает исключение.
/// </summary>
public sealed class AccountLifecycleClient(ApiClient api, AuthSessionStore sessions, ILogger<AccountLifecycleClient> logger)
    : IAccountLifecycleClient
{
    /// <summary>
    /// The local session is cleared only after the server accepts the logout. If the call throws,
    /// the user stays signed in locally.
    /// </summary>
    public async Task ServerLogoutAsync()
    {
        await api.PostAsync("/api/account/logout", null).ConfigureAwait(false);
        await sessions.SetAsync(null).ConfigureAwait(false);
    }

    /// <summary>
    /// Trimmed so that stray spaces from the input field do not make an unknown address.
    /// </summary>
    public Task<bool> ForgotPasswordAsync(string email) =>
        TryAsync(() => api.PostAsync("/api/auth/forgot-password", new { email = email.Trim() }));

    public Task<bool> ChangePasswordAsync(string currentPassword, string newPassword) =>
        TryAsync(() => api.PostAsync("/api/account/change-password", new { currentPassword, newPassword }));

    public Task<bool> ResendEmailVerificationAsync() =>
        TryAsync(() => api.PostAsync("/api/account/resend-verification", null));

    public Task<bool> RevokeSessionAsync(Guid sessionId) =>
        TryAsync(() => api.DeleteAsync($"/api/account/sessions/{sessionId}"));

    public Task<bool> LogoutEverywhereAsync() =>
        TryAsync(() => api.PostAsync("/api/account/logout-all", null));

    /// <summary>
    /// The export is returned as the raw response text, without deserializing it. Null means it
    /// failed.
    /// </summary>
    public async Task<string?> ExportDataJsonAsync()
    {
        try
        {
            using var response = await api.Http.GetAsync("/api/account/export").ConfigureAwait(false);
            await ApiClient.EnsureSuccessAsync(response).ConfigureAwait(false);
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            logger.LogWarning(ex, "Account export failed");
            return null;
        }
    }

    public Task<bool> RequestAccountDeletionAsync(string password) =>
        TryAsync(() => api.PostAsync("/api/account/delete-request", new { password }));

    /// <summary>
    /// Null on network failure or timeout; other errors propagate.
    /// </summary>
    public async Task<UserProfile?> GetProfileAsync()
    {
        try
        {
            return await api.GetAsync<UserProfile>("/api/account/me").ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            logger.LogWarning(ex, "Profile load failed");
            return null;
        }
    }

    /// <summary>
    /// Unlike the other members, failures propagate here instead of becoming an empty list.
    /// </summary>
    public async Task<IReadOnlyList<UserSessionInfo>> GetSessionsAsync() =>
        await api.GetAsync<List<UserSessionInfo>>("/api/account/sessions").ConfigureAwait(false);

    /// <summary>
    /// Only network errors and timeouts become false. Any other exception reaches the caller.
    /// </summary>
    private async Task<bool> TryAsync(Func<Task> call)
    {
        try
        {
            await call().ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            logger.LogWarning(ex, "Account request failed");
            return false;
        }
    }
}
