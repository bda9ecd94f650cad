namespace ZENVEVAN.Core.Interfaces;

/// <summary>Идентификатор вошедшего пользователя.</summary>
public interface ICurrentUserAccessor
{
    /// <summary>Бросает исключение, если никто не вошёл.</summary>
    Guid GetRequiredUserId();
}
