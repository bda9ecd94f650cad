namespace ZENVEVAN.Core.DTO.Assistant;

/// <summary>Форматы материалов для подготовки к экзамену.</summary>
[Flags]
public enum ExamFormatFlags
{
    None = 0,
    Tickets = 1,
    Tests = 2,
    Flashcards = 4,
    OpenQuestions = 8,
    All = Tickets | Tests | Flashcards | OpenQuestions
}
