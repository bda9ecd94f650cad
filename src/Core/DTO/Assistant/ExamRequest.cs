namespace ZENVEVAN.Core.DTO.Assistant;

public sealed class ExamRequest
{
    public string PlainText { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public ExamFormatFlags Formats { get; set; }
}
