namespace ZENVEVAN.Core.DTO.Assistant;

/// <summary>Шаги мастера практики; значения идут подряд, мастер листает их через +1/-1.</summary>
public enum PracticeWizardStep
{
    Student,
    Organization,
    Parameters,
    Confirm,
    Results
}
