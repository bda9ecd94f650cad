namespace ZENVEVAN.Core.DTO.Assistant;

/// <summary>Открытый вопрос с подсказкой.</summary>
public sealed class ExamOpenQuestionItem
{
    public string Question { get; set; } = string.Empty;
    public string Hint { get; set; } = string.Empty;
}
