// Stand-in for the product's API server (see README): support messages, dictionary suggestions and moderator grants.
namespace ZenveVan.ApiStub;

/// <summary>A support message of a device (fingerprint); Status New until a moderator replies (Resolved).</summary>
public sealed class StubModerationMessage
{
    public Guid Id { get; } = Guid.NewGuid();
    public required string Fingerprint { get; init; }
    public required string Type { get; init; }
    public required string Message { get; init; }
    public string? AppVersion { get; init; }
    public string Status { get; set; } = "New";
    public string? ModeratorReply { get; set; }
    public DateTime? RepliedAt { get; set; }
    public DateTime CreatedAt { get; } = DateTime.UtcNow;
}

/// <summary>A teacher or work type a device suggests for the dictionaries; Status Pending until reviewed.</summary>
public sealed class StubSuggestion
{
    public Guid Id { get; } = Guid.NewGuid();
    public required string Fingerprint { get; init; }
    public required string Kind { get; init; }
    public required string Title { get; init; }
    public string Position { get; init; } = "";
    public string Faculty { get; init; } = "";
    public string University { get; init; } = "";
    public string Structure { get; init; } = "";
    public string Status { get; set; } = "Pending";
    public string? ReviewerComment { get; set; }
    public DateTime? ReviewedAt { get; set; }
    public DateTime CreatedAt { get; } = DateTime.UtcNow;
}

public sealed record StubGrant(Guid UserId, int Ballots, string Reason);

public sealed partial class StubStore
{
    public List<StubModerationMessage> ModerationMessages { get; } = [];
    public List<StubSuggestion> Suggestions { get; } = [];

    /// <summary>Moderator grants not yet fetched by the user's client (handed out once); use under <see cref="Gate"/>.</summary>
    public List<StubGrant> Grants { get; } = [];
}
