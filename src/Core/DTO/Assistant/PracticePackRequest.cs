namespace ZENVEVAN.Core.DTO.Assistant;

public sealed class PracticePackRequest
{
    public string StudentFullName { get; set; } = string.Empty;
    public string StudentGroup { get; set; } = string.Empty;
    public string Specialty { get; set; } = string.Empty;
    public string Organization { get; set; } = string.Empty;
    public string SupervisorName { get; set; } = string.Empty;
    public string SupervisorTitle { get; set; } = string.Empty;
    public string Period { get; set; } = string.Empty;
    public string Theme { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public PracticePackArtifacts Artifacts { get; set; }
}
