namespace ZENVEVAN.Core.DTO.Assistant;

/// <summary>Полный снимок серверной сессии собеседования.</summary>
public sealed class InterviewSessionState
{
    public Guid SessionId { get; set; }
    public int TotalQuestions { get; set; }
    public int AnsweredCount { get; set; }
    public bool IsCompleted { get; set; }
    public IReadOnlyList<InterviewMessageDto> Messages { get; set; } = [];
}
