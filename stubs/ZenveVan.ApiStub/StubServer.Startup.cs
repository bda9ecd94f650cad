// Stand-in for the product's API server (see README): analytics, legal documents and consent, assistant feature flags, client notifications.
namespace ZenveVan.ApiStub;

public sealed record AnalyticsEventRequest(string Name, Dictionary<string, string>? Properties);
public sealed record ConsentRequest(string OfferVersion, string PrivacyVersion);

public static partial class StubServer
{
    private static readonly string[] AssistantFeatures =
        ["DocumentAnalysis", "DefensePrep", "PracticePack", "Exam", "Presentation", "Resume", "Interview", "KnowledgeBase", "Mentor"];

    static partial void MapStartup(WebApplication app)
    {
        // Accepted with or without a signed-in user (the app's start is tracked before sign-in).
        app.MapPost("/api/analytics/events", (AnalyticsEventRequest r, HttpContext ctx, StubStore store) =>
        {
            if (string.IsNullOrWhiteSpace(r.Name))
                return StubAuth.Error("Не указано имя события.");
            lock (store.Gate)
            {
                var user = store.FindByAccessToken(ctx.Request.Headers.Authorization.ToString());
                store.AnalyticsEvents.Add(new StubAnalyticsEvent(user?.Id, r.Name, r.Properties ?? [], DateTime.UtcNow));
            }
            return Results.NoContent();
        });

        app.MapGet("/api/legal/documents", (StubStore store) =>
            Results.Ok(new { offerVersion = store.OfferVersion, privacyVersion = store.PrivacyVersion }));

        // Flags come from Stub:AssistantFeatures:<Name> (default on) and Stub:AssistantEnabled.
        app.MapGet("/api/assistant/features", (StubStore store) => Results.Ok(new
        {
            enabled = store.Configuration.GetValue("Stub:AssistantEnabled", true),
            features = AssistantFeatures.ToDictionary(
                f => char.ToLowerInvariant(f[0]) + f[1..],
                f => store.Configuration.GetValue($"Stub:AssistantFeatures:{f}", true))
        }));

        var legal = app.MapUserGroup("/api/legal");
        legal.MapGet("/consent", (HttpContext ctx, StubStore store) =>
        {
            lock (store.Gate)
                return store.LegalConsents.TryGetValue(ctx.User().Id, out var c)
                    ? Results.Ok(c)
                    : Results.Ok(new { offerVersion = (string?)null, privacyVersion = (string?)null, acceptedAt = (DateTime?)null });
        });
        legal.MapPost("/consent", (ConsentRequest r, HttpContext ctx, StubStore store) =>
        {
            if (r.OfferVersion != store.OfferVersion || r.PrivacyVersion != store.PrivacyVersion)
                return StubAuth.Error("Версии документов устарели. Откройте их снова.", 409);
            lock (store.Gate)
                store.LegalConsents[ctx.User().Id] = new StubConsent(r.OfferVersion, r.PrivacyVersion, DateTime.UtcNow);
            return Results.NoContent();
        });

        // Each pending notification is handed out once.
        app.MapUserGroup("/api/notifications").MapGet("", (HttpContext ctx, StubStore store) =>
        {
            var user = ctx.User();
            lock (store.Gate)
            {
                var pending = store.Notifications.Where(n => n.UserId == user.Id).ToList();
                store.Notifications.RemoveAll(n => n.UserId == user.Id);
                return Results.Ok(pending.Select(n => new { n.Title, n.Message, n.Kind }));
            }
        });
    }
}
