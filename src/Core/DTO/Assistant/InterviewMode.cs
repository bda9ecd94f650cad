namespace ZENVEVAN.Core.DTO.Assistant;

/// <summary>Режим тренажёра: вопросы с ответами, тест или пошаговая симуляция.</summary>
public enum InterviewMode
{
    QA,
    Test,
    Simulation
}
