// Stand-in for the product's API server (see README): assistant sessions shared by every assistant task.
namespace ZenveVan.ApiStub;

public sealed class StubAssistantSession
{
    public Guid Id { get; } = Guid.NewGuid();
    public required Guid UserId { get; init; }
    /// <summary>The client's AssistantTaskType name, e.g. "DocumentAnalysis".</summary>
    public required string TaskType { get; init; }
    public required string Title { get; set; }
    public string Status { get; set; } = "Completed";
    public DateTime CreatedAt { get; } = DateTime.UtcNow;
    /// <summary>The task's result as sent to the client; kept for later reads (source text, PPTX).</summary>
    public object? Result { get; set; }
    public string SourceText { get; set; } = "";
}

public sealed partial class StubStore
{
    public List<StubAssistantSession> AssistantSessions { get; } = [];

    /// <summary>Stores a finished run as a session of the user; call under <see cref="Gate"/>.</summary>
    public StubAssistantSession RecordSession(StubUser user, string taskType, string title, object? result, string sourceText = "")
    {
        var session = new StubAssistantSession
        {
            UserId = user.Id, TaskType = taskType, Title = title, Result = result, SourceText = sourceText
        };
        AssistantSessions.Add(session);
        return session;
    }
}
