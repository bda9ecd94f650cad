// Stand-in for the product's API server (see README): analytics events and legal consent kept per user.
namespace ZenveVan.ApiStub;

public sealed record StubAnalyticsEvent(Guid? UserId, string Name, Dictionary<string, string> Properties, DateTime ReceivedAt);

public sealed record StubConsent(string OfferVersion, string PrivacyVersion, DateTime AcceptedAt);

public sealed partial class StubStore
{
    /// <summary>Every analytics event received; use under <see cref="Gate"/>.</summary>
    public List<StubAnalyticsEvent> AnalyticsEvents { get; } = [];

    /// <summary>The versions each user last accepted; use under <see cref="Gate"/>.</summary>
    public Dictionary<Guid, StubConsent> LegalConsents { get; } = new();

    public string OfferVersion => Configuration["Stub:OfferVersion"] ?? "2026-01";

    public string PrivacyVersion => Configuration["Stub:PrivacyVersion"] ?? "2026-01";

    /// <summary>The user of a bearer token, or null for an anonymous or unknown token; call under <see cref="Gate"/>.</summary>
    public StubUser? FindByAccessToken(string? authorization)
    {
        var token = authorization is not null && authorization.StartsWith("Bearer ", StringComparison.Ordinal)
            ? authorization[7..]
            : "";
        var session = Sessions.FirstOrDefault(s => s.AccessToken == token);
        return session is null ? null : FindUser(session.UserId);
    }
}
