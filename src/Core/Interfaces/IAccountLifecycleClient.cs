namespace ZENVEVAN.Core.Interfaces;

/// <summary>Операции с аккаунтом на сервере.</summary>
public interface IAccountLifecycleClient
{
    /// <summary>Выход на сервере; при успехе также очищает локальную сессию, при ошибке бросает исключение.</summary>
    Task ServerLogoutAsync();

    Task<bool> ForgotPasswordAsync(string email);

    Task<bool> ChangePasswordAsync(string currentPassword, string newPassword);

    Task<bool> ResendEmailVerificationAsync();

    Task<bool> RevokeSessionAsync(Guid sessionId);

    Task<bool> LogoutEverywhereAsync();

    /// <summary>JSON с данными пользователя; null, если сервер отказал.</summary>
    Task<string?> ExportDataJsonAsync();

    Task<bool> RequestAccountDeletionAsync(string password);

    Task<UserProfile?> GetProfileAsync();

    Task<IReadOnlyList<UserSessionInfo>> GetSessionsAsync();
}
