namespace ZENVEVAN.Core.DTO.Assistant;

public sealed class PracticePackResult
{
    public string? Report { get; set; }
    public IReadOnlyList<PracticeDiaryEntry> DiaryEntries { get; set; } = [];
    public string? Characteristic { get; set; }
    public string? IndividualAssignment { get; set; }
}
