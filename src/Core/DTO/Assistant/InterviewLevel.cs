namespace ZENVEVAN.Core.DTO.Assistant;

public enum InterviewLevel
{
    Junior,
    Middle,
    Senior
}
