namespace ZENVEVAN.Core.DTO.Assistant;

public sealed class ResumeRequest
{
    public string FullName { get; set; } = string.Empty;
    public string TargetRole { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string Skills { get; set; } = string.Empty;
    public bool IncludeCoverLetter { get; set; }
    public ResumeTemplate Template { get; set; }
    public IReadOnlyList<ResumeExperienceItem> Experience { get; set; } = [];
    public IReadOnlyList<ResumeEducationItem> Education { get; set; } = [];
}
