namespace ZENVEVAN.Core.DTO.Knowledge;

/// <summary>Найденный фрагмент: название документа и отрывок текста.</summary>
public sealed class KnowledgeSearchResultItem
{
    public string DocumentTitle { get; set; } = string.Empty;
    public string Snippet { get; set; } = string.Empty;
}
