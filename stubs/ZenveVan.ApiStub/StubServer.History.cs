// Stand-in for the product's API server (see README): generation history, support messages, dictionary suggestions, moderator calls.
namespace ZenveVan.ApiStub;

public sealed record ModerationMessageRequest(string? Message, string? Type, string? UserFingerprint, string? AppVersion);
public sealed record ModerationSuggestionRequest(
    string? Kind, string? Title, string? UserFingerprint,
    string? Position, string? Faculty, string? University, string? Structure);
public sealed record ModeratorReplyRequest(string Reply);
public sealed record SuggestionReviewRequest(string Status, string? Comment);
public sealed record ModeratorGrantRequest(string Email, int Ballots, string Reason);

public static partial class StubServer
{
    private static readonly string[] MessageTypes = ["Bug", "Suggestion", "Feedback", "ModerationRequest"];
    private static readonly string[] ReviewStatuses = ["Approved", "Rejected", "Merged", "Duplicate", "Expired"];

    static partial void MapHistory(WebApplication app)
    {
        var history = app.MapUserGroup("/api/history");
        history.MapGet("", (HttpContext ctx, StubStore store) =>
        {
            lock (store.Gate)
                return Results.Ok(store.History.Where(e => e.UserId == ctx.User().Id).OrderByDescending(e => e.Timestamp).ToList());
        });
        history.MapGet("/{id:guid}", (Guid id, HttpContext ctx, StubStore store) =>
        {
            lock (store.Gate)
            {
                var entry = store.History.FirstOrDefault(e => e.Id == id && e.UserId == ctx.User().Id);
                return entry is null ? StubAuth.Error("Запись истории не найдена.", 404) : Results.Ok(entry);
            }
        });
        history.MapDelete("/{id:guid}", (Guid id, HttpContext ctx, StubStore store) =>
        {
            lock (store.Gate)
            {
                return store.History.RemoveAll(e => e.Id == id && e.UserId == ctx.User().Id) > 0
                    ? Results.NoContent()
                    : StubAuth.Error("Запись истории не найдена.", 404);
            }
        });

        // Support messages and suggestions belong to a device (fingerprint); no sign-in needed.
        app.MapPost("/api/moderation/messages", (ModerationMessageRequest r, StubStore store) =>
        {
            if (string.IsNullOrWhiteSpace(r.Message))
                return StubAuth.Error("Введите текст сообщения.");
            if (string.IsNullOrWhiteSpace(r.UserFingerprint))
                return StubAuth.Error("Не указан идентификатор устройства.");
            if (!MessageTypes.Contains(r.Type))
                return StubAuth.Error("Неизвестный тип сообщения.");
            lock (store.Gate)
            {
                var message = new StubModerationMessage
                {
                    Fingerprint = r.UserFingerprint, Type = r.Type!, Message = r.Message.Trim(), AppVersion = r.AppVersion
                };
                store.ModerationMessages.Add(message);
                return Results.Ok(new { id = message.Id });
            }
        });
        app.MapPost("/api/moderation/suggestions", (ModerationSuggestionRequest r, StubStore store) =>
        {
            if (string.IsNullOrWhiteSpace(r.Title) || string.IsNullOrWhiteSpace(r.UserFingerprint))
                return StubAuth.Error("Не указано название или идентификатор устройства.");
            if (r.Kind is not ("Teacher" or "WorkType"))
                return StubAuth.Error("Неизвестный вид предложения.");
            lock (store.Gate)
            {
                var suggestion = new StubSuggestion
                {
                    Fingerprint = r.UserFingerprint, Kind = r.Kind, Title = r.Title.Trim(),
                    Position = r.Position ?? "", Faculty = r.Faculty ?? "", University = r.University ?? "",
                    Structure = r.Structure ?? ""
                };
                store.Suggestions.Add(suggestion);
                return Results.Ok(new { id = suggestion.Id });
            }
        });
        app.MapGet("/api/moderation/feedback", (string? fingerprint, StubStore store) =>
        {
            lock (store.Gate)
            {
                return Results.Ok(new
                {
                    messages = store.ModerationMessages.Where(m => m.Fingerprint == fingerprint).Select(m => new
                    {
                        m.Type, m.Message, m.ModeratorReply, m.Status, m.RepliedAt, m.CreatedAt
                    }).ToList(),
                    suggestions = store.Suggestions.Where(s => s.Fingerprint == fingerprint).Select(s => new
                    {
                        s.Kind, s.Title, s.Status, s.ReviewerComment, s.ReviewedAt, s.CreatedAt
                    }).ToList()
                });
            }
        });

        app.MapUserGroup("/api/balance").MapGet("/grants", (HttpContext ctx, StubStore store) =>
        {
            lock (store.Gate)
            {
                var mine = store.Grants.Where(g => g.UserId == ctx.User().Id).ToList();
                store.Grants.RemoveAll(mine.Contains);
                return Results.Ok(mine.Select(g => new { g.Ballots, g.Reason }));
            }
        });

        MapModerator(app);
    }

    /// <summary>Stub-only calls a moderator makes (tests use them); the client never calls these.</summary>
    private static void MapModerator(WebApplication app)
    {
        app.MapGet("/stub/moderation/inbox", (StubStore store) =>
        {
            lock (store.Gate)
                return Results.Ok(new { messages = store.ModerationMessages.ToList(), suggestions = store.Suggestions.ToList() });
        });
        app.MapPost("/stub/moderation/messages/{id:guid}/reply", (Guid id, ModeratorReplyRequest r, StubStore store) =>
        {
            if (string.IsNullOrWhiteSpace(r.Reply))
                return StubAuth.Error("Пустой ответ.");
            lock (store.Gate)
            {
                var message = store.ModerationMessages.FirstOrDefault(m => m.Id == id);
                if (message is null)
                    return StubAuth.Error("Сообщение не найдено.", 404);
                message.ModeratorReply = r.Reply.Trim();
                message.Status = "Resolved";
                message.RepliedAt = DateTime.UtcNow;
                return Results.Ok(message);
            }
        });
        app.MapPost("/stub/moderation/suggestions/{id:guid}/review", (Guid id, SuggestionReviewRequest r, StubStore store) =>
        {
            if (!ReviewStatuses.Contains(r.Status))
                return StubAuth.Error("Неизвестный статус.");
            lock (store.Gate)
            {
                var suggestion = store.Suggestions.FirstOrDefault(s => s.Id == id);
                if (suggestion is null)
                    return StubAuth.Error("Предложение не найдено.", 404);
                suggestion.Status = r.Status;
                suggestion.ReviewerComment = r.Comment;
                suggestion.ReviewedAt = DateTime.UtcNow;
                if (r.Status == "Approved")
                    AddToDictionaries(store, suggestion);
                return Results.Ok(suggestion);
            }
        });
        app.MapPost("/stub/moderation/grants", (ModeratorGrantRequest r, StubStore store) =>
        {
            if (r.Ballots <= 0)
                return StubAuth.Error("Количество баллов должно быть положительным.");
            lock (store.Gate)
            {
                if (!store.Users.TryGetValue(r.Email, out var user))
                    return StubAuth.Error("Пользователь не найден.", 404);
                store.Credit(user, r.Ballots, "grant", r.Reason);
                store.Grants.Add(new StubGrant(user.Id, r.Ballots, r.Reason));
                return Results.Ok(new { balance = user.Balance });
            }
        });
        // Moves an entry's date back, so a test can see the client's retention rule.
        app.MapPost("/stub/history/{id:guid}/age", (Guid id, int days, StubStore store) =>
        {
            lock (store.Gate)
            {
                var entry = store.History.FirstOrDefault(e => e.Id == id);
                if (entry is null)
                    return StubAuth.Error("Запись истории не найдена.", 404);
                entry.Timestamp = entry.Timestamp.AddDays(-days);
                return Results.Ok(entry);
            }
        });
    }

    private static void AddToDictionaries(StubStore store, StubSuggestion s)
    {
        if (s.Kind == "Teacher")
            store.AddTeacher(s.Title, s.Position, s.Faculty, s.University);
        else
            store.AddWorkType(s.Title, s.Structure);
    }
}
