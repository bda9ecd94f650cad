namespace ZENVEVAN.Core.DTO.Assistant;

public sealed class DocumentAnalysisRequest
{
    public string PlainText { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
}
