namespace ZENVEVAN.Core.DTO.Assistant;

/// <summary>Страница сессий ассистента.</summary>
public sealed class AssistantSessionsPageDto
{
    public IReadOnlyList<AssistantSessionDto> Items { get; set; } = [];
}
