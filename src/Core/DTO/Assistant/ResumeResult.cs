namespace ZENVEVAN.Core.DTO.Assistant;

/// <summary>Сгенерированное резюме; сопроводительное письмо пустое, если его не заказывали.</summary>
public sealed class ResumeResult
{
    public string ResumeMarkdown { get; set; } = string.Empty;
    public string CoverLetterMarkdown { get; set; } = string.Empty;
}
