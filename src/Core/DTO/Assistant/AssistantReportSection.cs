namespace ZENVEVAN.Core.DTO.Assistant;

/// <summary>Раздел отчёта для экспорта: заголовок, текст (может быть многострочным) и/или список.</summary>
public sealed class AssistantReportSection
{
    public string Heading { get; init; } = string.Empty;
    public string? Paragraph { get; init; }
    public IReadOnlyList<string>? Bullets { get; init; }
}
