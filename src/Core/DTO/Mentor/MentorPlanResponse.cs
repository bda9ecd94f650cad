namespace ZENVEVAN.Core.DTO.Mentor;

/// <summary>План обучения в Markdown; отказ приходит как Success=false и код в ErrorMessage.</summary>
public sealed class MentorPlanResponse
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string PlanMarkdown { get; set; } = string.Empty;
}
