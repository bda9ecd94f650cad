// Stand-in for the product's API server (see README): assistant sessions and the paid run shared by every assistant task.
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

    /// <summary>Cost of an assistant task in баллы: a base price plus one балл per 2000 characters of input.</summary>
    public static int EstimateBallots(int baseCost, int textChars) => baseCost + Math.Max(0, textChars) / 2000;

    /// <summary>
    /// The paid run every assistant task shares: checks the subscription rule, charges the cost
    /// (refusing with insufficient_balance), composes the result, counts usage and stores the run
    /// as a session. Answers the client's AssistantTaskResult shape; business refusals are 200s.
    /// </summary>
    public IResult RunPaid(StubUser user, string taskType, string title, int cost, string sourceText, Func<object> compose)
    {
        lock (Gate)
        {
            var refusal = AssistantAccessError(user, taskType);
            if (refusal is null && !TryCharge(user, cost, title))
                refusal = "insufficient_balance";
            if (refusal is not null)
                return Results.Ok(new { success = false, errorMessage = refusal });
            var result = compose();
            user.Usage[FeatureKey(taskType)] = user.Usage.GetValueOrDefault(FeatureKey(taskType)) + 1;
            var session = new StubAssistantSession
            {
                UserId = user.Id, TaskType = taskType, Title = title, Result = result, SourceText = sourceText
            };
            AssistantSessions.Add(session);
            return Results.Ok(new { success = true, result, sessionId = session.Id, chargedBallots = cost });
        }
    }
}
