// Stand-in for the product's API server (see README): notifications waiting for the user's client.
namespace ZenveVan.ApiStub;

public sealed record StubNotification(Guid UserId, string Title, string Message, string Kind);

public sealed partial class StubStore
{
    /// <summary>Handed out once by GET /api/notifications; use under <see cref="Gate"/>.</summary>
    public List<StubNotification> Notifications { get; } = [];

    public void Notify(StubUser user, string title, string message, string kind = "Info") =>
        Notifications.Add(new StubNotification(user.Id, title, message, kind));
}
