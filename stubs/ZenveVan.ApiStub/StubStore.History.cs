// Stand-in for the product's API server (see README): the users' generation history.
namespace ZenveVan.ApiStub;

/// <summary>Same fields as the client's GenerationHistoryEntry, plus its owner.</summary>
public sealed class StubHistoryEntry
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid UserId { get; init; }
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public string Theme { get; init; } = "";
    public string WorkType { get; init; } = "";
    public string Discipline { get; init; } = "";
    public string StudentName { get; init; } = "";
    public string StudentGroup { get; init; } = "";
    public string StudentDirection { get; init; } = "";
    public string TeacherName { get; init; } = "";
    public string TeacherPosition { get; init; } = "";
    public string UniversityName { get; init; } = "";
    public string FacultyName { get; init; } = "";
    public string City { get; init; } = "";
    public string? GeneratedText { get; set; }
}

public sealed partial class StubStore
{
    /// <summary>Written by the generation endpoint, read and deleted by the history endpoints; use under <see cref="Gate"/>.</summary>
    public List<StubHistoryEntry> History { get; } = [];
}
