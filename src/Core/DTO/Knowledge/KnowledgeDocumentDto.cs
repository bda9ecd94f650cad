namespace ZENVEVAN.Core.DTO.Knowledge;

/// <summary>Документ коллекции; CharCount — длина его текста в символах.</summary>
public sealed class KnowledgeDocumentDto
{
    public Guid Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public int CharCount { get; set; }
}
