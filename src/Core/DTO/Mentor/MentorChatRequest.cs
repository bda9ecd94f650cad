namespace ZENVEVAN.Core.DTO.Mentor;

/// <summary>Сообщение наставнику; ThreadId = null начинает новый диалог.</summary>
public sealed class MentorChatRequest
{
    public Guid? ThreadId { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? QuickAction { get; set; }
}
