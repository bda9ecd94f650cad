namespace ZENVEVAN.Core.DTO.Knowledge;

public sealed class AddKnowledgeDocumentRequest
{
    public string Title { get; set; } = string.Empty;
    public string PlainText { get; set; } = string.Empty;
}
