namespace ZENVEVAN.Core.DTO.Assistant;

/// <summary>Ответ на старт или следующий шаг собеседования.</summary>
public sealed class InterviewSessionResponse
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public InterviewSessionState? Session { get; set; }
}
