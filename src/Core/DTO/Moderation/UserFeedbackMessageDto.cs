namespace ZENVEVAN.Core.DTO.Moderation;

/// <summary>Сообщение пользователя и ответ модератора. Status: New, Resolved, Deferred, Archived.</summary>
public sealed class UserFeedbackMessageDto
{
    public string Type { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public string? ModeratorReply { get; set; }

    public string Status { get; set; } = string.Empty;

    public DateTime? RepliedAt { get; set; }

    public DateTime CreatedAt { get; set; }
}
