namespace ZENVEVAN.Core.DTO.Knowledge;

/// <summary>Коллекция базы знаний пользователя.</summary>
public sealed class KnowledgeCollectionDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int DocumentCount { get; set; }
}
