namespace ZENVEVAN.Core.DTO.Assistant;

/// <summary>Шаги мастера презентации в порядке прохождения.</summary>
public enum PresentationWizardStep
{
    Source,
    Slides,
    Export
}
