namespace ZENVEVAN.Core.DTO.Assistant;

/// <summary>Строка опыта работы в резюме.</summary>
public sealed class ResumeExperienceItem
{
    public string? Title { get; set; }
    public string? Company { get; set; }
}
