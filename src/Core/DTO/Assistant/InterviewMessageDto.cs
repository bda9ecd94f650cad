namespace ZENVEVAN.Core.DTO.Assistant;

/// <summary>Сообщение стенограммы собеседования; ReferenceAnswer — образцовый ответ к вопросу, если есть.</summary>
public sealed class InterviewMessageDto
{
    public string Role { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public string? ReferenceAnswer { get; set; }
}
