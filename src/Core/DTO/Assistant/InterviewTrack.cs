namespace ZENVEVAN.Core.DTO.Assistant;

/// <summary>Направление собеседования (в списке: Программирование, Менеджмент, Общие).</summary>
public enum InterviewTrack
{
    Programming,
    Management,
    General
}
