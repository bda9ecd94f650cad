/*
 * Reads the user id from the current session, and throws InvalidOperationException when nobody is
 * signed in.
 */
using ZENVEVAN.Core.Interfaces;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>Идентификатор пользователя текущей сессии.</summary>
public sealed class CurrentUserAccessor(AuthSessionStore sessions) : ICurrentUserAccessor
{
    public Guid GetRequiredUserId() =>
        sessions.Current?.UserId ?? throw new InvalidOperationException("Пользователь не вошёл в аккаунт.");
}
