namespace ZENVEVAN.Core.DTO.Assistant;

public sealed class InterviewStartRequest
{
    public InterviewTrack Track { get; set; }
    public InterviewLevel Level { get; set; }
    public InterviewMode Mode { get; set; }
    public int QuestionCount { get; set; }
}
