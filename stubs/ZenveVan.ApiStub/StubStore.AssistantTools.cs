// Stand-in for the product's API server (see README): interview sessions, knowledge collections and the mentor's profiles and threads.
using System.Text.Json.Serialization;

namespace ZenveVan.ApiStub;

public sealed record StubInterviewMessage(string Role, string Text, string? ReferenceAnswer = null);

/// <summary>An interview session; serialized as the client's InterviewSessionState.</summary>
public sealed class StubInterview
{
    public Guid SessionId { get; set; }
    public int TotalQuestions { get; init; }
    public int AnsweredCount { get; set; }
    public bool IsCompleted { get; set; }
    public List<StubInterviewMessage> Messages { get; } = [];
    [JsonIgnore] public Guid UserId { get; init; }
    [JsonIgnore] public bool IsSimulation { get; init; }
    /// <summary>The questions with their reference answers, in order.</summary>
    [JsonIgnore] public List<(string Question, string Reference)> Questions { get; init; } = [];
    [JsonIgnore] public List<int> Scores { get; } = [];

    /// <summary>A copy to answer with, so the JSON is written outside the store's lock.</summary>
    public object Snapshot() => new { SessionId, TotalQuestions, AnsweredCount, IsCompleted, Messages = Messages.ToList() };
}

public sealed record StubKnowledgeDocument(Guid Id, string Title, string Text);

public sealed class StubKnowledgeCollection
{
    public Guid Id { get; } = Guid.NewGuid();
    public required Guid UserId { get; init; }
    public required string Name { get; init; }
    public List<StubKnowledgeDocument> Documents { get; } = [];
}

public sealed record StubMentorProfile(string University, string Specialty, string Disciplines);

public sealed record StubMentorMessage(string Role, string Content);

public sealed class StubMentorThread
{
    public Guid Id { get; } = Guid.NewGuid();
    public required Guid UserId { get; init; }
    public required string Title { get; init; }
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public List<StubMentorMessage> Messages { get; } = [];
}

public sealed partial class StubStore
{
    /// <summary>Use these under <see cref="Gate"/>.</summary>
    public Dictionary<Guid, StubInterview> Interviews { get; } = [];
    public List<StubKnowledgeCollection> KnowledgeCollections { get; } = [];
    public Dictionary<Guid, StubMentorProfile> MentorProfiles { get; } = [];
    public List<StubMentorThread> MentorThreads { get; } = [];
}
