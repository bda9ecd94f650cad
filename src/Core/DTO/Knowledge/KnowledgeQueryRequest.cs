namespace ZENVEVAN.Core.DTO.Knowledge;

public sealed class KnowledgeQueryRequest
{
    public string Question { get; set; } = string.Empty;
}
