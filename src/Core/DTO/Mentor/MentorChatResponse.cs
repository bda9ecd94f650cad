namespace ZENVEVAN.Core.DTO.Mentor;

/// <summary>Ответ наставника; отказ приходит как Success=false и код в ErrorMessage.</summary>
public sealed class MentorChatResponse
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public Guid? ThreadId { get; set; }
    public MentorMessageDto? AssistantMessage { get; set; }
}
