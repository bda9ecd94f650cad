namespace ZENVEVAN.Core.DTO.Knowledge;

public sealed class CreateKnowledgeCollectionRequest
{
    public string Name { get; set; } = string.Empty;
}
