namespace ZENVEVAN.Core.DTO.Assistant;

/// <summary>Тестовый вопрос с вариантами ответа.</summary>
public sealed class ExamTestItem
{
    public string Question { get; set; } = string.Empty;
    public IReadOnlyList<string> Options { get; set; } = [];
}
