namespace ZENVEVAN.Core.DTO.Mentor;

/// <summary>Сообщение диалога; Role — "user" или "assistant".</summary>
public sealed class MentorMessageDto
{
    public string Role { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
}
