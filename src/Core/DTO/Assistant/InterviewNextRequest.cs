namespace ZENVEVAN.Core.DTO.Assistant;

/// <summary>Ответ пользователя на текущий вопрос симуляции.</summary>
public sealed class InterviewNextRequest
{
    public string UserAnswer { get; set; } = string.Empty;
}
