namespace ZENVEVAN.Core.DTO.Assistant;

public sealed class ExamResult
{
    public IReadOnlyList<ExamTicketItem> Tickets { get; set; } = [];
    public IReadOnlyList<ExamTestItem> Tests { get; set; } = [];
    public IReadOnlyList<ExamFlashcardItem> Flashcards { get; set; } = [];
    public IReadOnlyList<ExamOpenQuestionItem> OpenQuestions { get; set; } = [];
}
