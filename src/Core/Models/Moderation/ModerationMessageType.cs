namespace ZENVEVAN.Core.Models.Moderation;

/// <summary>Тип сообщения модерации; имя значения отправляется на сервер как текст.</summary>
public enum ModerationMessageType
{
    Bug,
    Suggestion,
    Feedback,
    ModerationRequest
}
