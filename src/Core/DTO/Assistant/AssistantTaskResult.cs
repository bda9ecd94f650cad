namespace ZENVEVAN.Core.DTO.Assistant;

/// <summary>
/// Итог платной задачи ассистента. Бизнес-ошибка приходит как Success=false и код в ErrorMessage.
/// </summary>
public sealed class AssistantTaskResult<T>
{
    public bool Success { get; set; }
    public T? Result { get; set; }
    public string? ErrorMessage { get; set; }
    public Guid? SessionId { get; set; }
    public int ChargedBallots { get; set; }
}
