namespace ZENVEVAN.Core.DTO.Assistant;

/// <summary>Шаблон оформления резюме.</summary>
public enum ResumeTemplate
{
    Classic
}
