namespace ZENVEVAN.Infrastructure.Services;

/// <summary>The signed-in user's tokens, kept in memory and in session.json so the next start can restore them.</summary>
public sealed class AuthSessionStore
{
    public sealed class Session
    {
        public string AccessToken { get; set; } = "";
        public string RefreshToken { get; set; } = "";
        public Guid UserId { get; set; }
        public string Email { get; set; } = "";
    }

    private readonly JsonFileStore<Session> _file = new("session.json");

    public Session? Current { get; private set; }

    public Task<Session?> LoadPersistedAsync() => _file.ReadAsync();

    public async Task SetAsync(Session? session)
    {
        Current = session;
        await _file.WriteAsync(session).ConfigureAwait(false);
    }
}
