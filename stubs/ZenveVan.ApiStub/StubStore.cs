// Stand-in for the product's API server (see README): the in-memory data every endpoint shares.
using System.Security.Cryptography;
using System.Text;

namespace ZenveVan.ApiStub;

public sealed class StubUser
{
    public Guid Id { get; } = Guid.NewGuid();
    public required string Email { get; init; }
    public required string PasswordHash { get; set; }
    public string FullName { get; set; } = "";
    public bool EmailConfirmed { get; set; }
    public bool DeletionRequested { get; set; }
    public int Balance { get; set; }
    public List<StubTransaction> Transactions { get; } = [];
    /// <summary>The paid plan, null until a plan's payment is marked paid.</summary>
    public string? PlanId { get; set; }
    public DateTime? PlanPeriodStart { get; set; }
    public DateTime? PlanPeriodEnd { get; set; }
    public bool CancelAtPeriodEnd { get; set; }
    /// <summary>Assistant runs in the current period per feature key ("DocumentAnalysis", "Practice", …).</summary>
    public Dictionary<string, int> Usage { get; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed record StubTransaction(Guid Id, int Amount, string Type, string Description, DateTime CreatedAt);

public sealed class StubSession
{
    public Guid Id { get; } = Guid.NewGuid();
    public required Guid UserId { get; init; }
    public required string AccessToken { get; set; }
    public required string RefreshToken { get; set; }
    public string DeviceName { get; init; } = "ZenveVan";
    public string IpAddress { get; init; } = "127.0.0.1";
    public DateTime LastSeenAt { get; set; } = DateTime.UtcNow;
}

/// <summary>All state of the stub, guarded by <see cref="Gate"/>; feature files add their parts.</summary>
public sealed partial class StubStore(IConfiguration configuration)
{
    public object Gate { get; } = new();
    public IConfiguration Configuration { get; } = configuration;
    public Dictionary<string, StubUser> Users { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<StubSession> Sessions { get; } = [];

    public static string Hash(string password) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("zenvevan-stub:" + password)));

    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

    public StubSession OpenSession(StubUser user, string? device = null)
    {
        var session = new StubSession
        {
            UserId = user.Id,
            AccessToken = NewToken(),
            RefreshToken = NewToken(),
            DeviceName = string.IsNullOrWhiteSpace(device) ? "ZenveVan" : device
        };
        Sessions.Add(session);
        return session;
    }

    public StubUser? FindUser(Guid id) => Users.Values.FirstOrDefault(u => u.Id == id);

    /// <summary>Charges баллы; false when the balance is short (nothing is charged then).</summary>
    public bool TryCharge(StubUser user, int amount, string description)
    {
        if (amount <= 0)
            return true;
        if (user.Balance < amount)
            return false;
        user.Balance -= amount;
        user.Transactions.Add(new StubTransaction(Guid.NewGuid(), -amount, "charge", description, DateTime.UtcNow));
        return true;
    }

    public void Credit(StubUser user, int amount, string type, string description)
    {
        user.Balance += amount;
        user.Transactions.Add(new StubTransaction(Guid.NewGuid(), amount, type, description, DateTime.UtcNow));
    }
}
