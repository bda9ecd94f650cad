namespace ZENVEVAN.Core.DTO.Assistant;

/// <summary>
/// Результат чтения локального файла. PlainText и CharCount описывают весь документ,
/// PreviewText обрезан до запрошенного лимита. При отказе Success=false и, возможно, UserMessage.
/// </summary>
public sealed class LocalDocumentAttachResult
{
    public bool Success { get; set; }
    public string? UserMessage { get; set; }
    public string? FilePath { get; set; }
    public string PlainText { get; set; } = string.Empty;
    public int CharCount { get; set; }
    public string PreviewText { get; set; } = string.Empty;
}
