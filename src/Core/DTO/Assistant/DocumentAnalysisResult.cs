namespace ZENVEVAN.Core.DTO.Assistant;

public sealed class DocumentAnalysisResult
{
    public string? Summary { get; set; }
    public IReadOnlyList<string> Thesis { get; set; } = [];
    public IReadOnlyList<string> Strengths { get; set; } = [];
    public IReadOnlyList<string> Weaknesses { get; set; } = [];
    public IReadOnlyList<string> Remarks { get; set; } = [];
    public IReadOnlyList<string> Suggestions { get; set; } = [];
    public IReadOnlyList<string> TeacherQuestions { get; set; } = [];
}
