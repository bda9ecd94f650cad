namespace ZENVEVAN.Core.DTO.Mentor;

public sealed class MentorPlanRequest
{
    public string Goal { get; set; } = string.Empty;
    public int Weeks { get; set; }
}
