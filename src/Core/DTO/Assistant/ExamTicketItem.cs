namespace ZENVEVAN.Core.DTO.Assistant;

/// <summary>Экзаменационный билет: вопрос и ответ.</summary>
public sealed class ExamTicketItem
{
    public string Question { get; set; } = string.Empty;
    public string Answer { get; set; } = string.Empty;
}
