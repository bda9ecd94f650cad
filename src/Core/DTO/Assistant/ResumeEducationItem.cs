namespace ZENVEVAN.Core.DTO.Assistant;

/// <summary>Строка образования в резюме.</summary>
public sealed class ResumeEducationItem
{
    public string? Institution { get; set; }
}
