namespace ZENVEVAN.Core.DTO.Assistant;

public sealed class PresentationRequest
{
    public string PlainText { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string Theme { get; set; } = string.Empty;
    public int SlideCount { get; set; }
}
