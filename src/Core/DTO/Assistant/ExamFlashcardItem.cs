namespace ZENVEVAN.Core.DTO.Assistant;

/// <summary>Карточка: лицевая и оборотная сторона.</summary>
public sealed class ExamFlashcardItem
{
    public string Front { get; set; } = string.Empty;
    public string Back { get; set; } = string.Empty;
}
