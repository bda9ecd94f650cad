namespace ZENVEVAN.Core.DTO.Assistant;

/// <summary>
/// Источник текста задаётся одним из полей: PlainText (файл), SourceSessionId (сессия анализа)
/// или GenerationHistoryId (запись истории генераций).
/// </summary>
public sealed class DefensePrepRequest
{
    public string Discipline { get; set; } = string.Empty;
    public string WorkType { get; set; } = string.Empty;
    public string? PlainText { get; set; }
    public string? FileName { get; set; }
    public Guid? SourceSessionId { get; set; }
    public Guid? GenerationHistoryId { get; set; }
}
