namespace ZENVEVAN.Core.Interfaces;

/// <summary>Вход, регистрация и локальная сессия пользователя.</summary>
public interface IAuthenticationService
{
    bool IsAuthenticated { get; }

    string? UserEmail { get; }

    /// <summary>Восстанавливает сохранённую на диске сессию; true — пользователь вошёл.</summary>
    Task<bool> TryRestorePersistedSessionAsync();

    /// <summary>Проверяет текущую сессию на сервере.</summary>
    Task<bool> ValidateCurrentUserAsync();

    /// <summary>Очищает локальную сессию.</summary>
    Task LogoutAsync();

    /// <summary>Неудачный вход сообщается исключением с текстом для пользователя.</summary>
    Task<bool> LoginAsync(string email, string password);

    Task<bool> RegisterAsync(string email, string password, string fullName);

    Task<bool> LoginWithYandexAsync();
}
