namespace ZENVEVAN.Core.DTO.Knowledge;

/// <summary>Ответ ИИ по коллекции; отказ приходит как Success=false и код в ErrorMessage.</summary>
public sealed class KnowledgeQueryResponse
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string Answer { get; set; } = string.Empty;
}
