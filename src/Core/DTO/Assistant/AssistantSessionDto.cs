using ZENVEVAN.Core.Models.Assistant;

namespace ZENVEVAN.Core.DTO.Assistant;

/// <summary>Сессия ассистента (одна выполненная или выполняемая задача).</summary>
public sealed class AssistantSessionDto
{
    public Guid Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public AssistantTaskType TaskType { get; set; }
    public AssistantSessionStatus Status { get; set; }
    public DateTime CreatedAt { get; set; }
}
