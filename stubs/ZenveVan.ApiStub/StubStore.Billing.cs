// Stand-in for the product's API server (see README): payments, their stub-only "paid" mark and subscription events.
namespace ZenveVan.ApiStub;

public sealed record StubBallotPackage(int Ballots, decimal PriceRub, string Title);

/// <summary>A package (PlanId null) or plan payment; Status stays "Pending" until a test's hook marks it paid.</summary>
public sealed class StubPayment
{
    public string Id { get; } = Guid.NewGuid().ToString("N");
    public required Guid UserId { get; init; }
    public required int Ballots { get; init; }
    public required decimal AmountRub { get; init; }
    public string? PlanId { get; init; }
    public string Status { get; set; } = "Pending";
}

public sealed record StubSubscriptionEvent(long Id, Guid UserId, string Type, string? Details, decimal? AmountRub, DateTime CreatedAt);

public sealed partial class StubStore
{
    /// <summary>The server's own price list; the client's BallotSystem packages must match it.</summary>
    public static readonly StubBallotPackage[] BallotPackages =
    [
        new(100, 199, "Старт"),
        new(300, 499, "Стандарт"),
        new(1000, 1490, "Максимум")
    ];

    public Dictionary<string, StubPayment> Payments { get; } = [];
    /// <summary>Plan payments by the client's idempotency key.</summary>
    public Dictionary<string, StubPayment> PaymentsByIdempotencyKey { get; } = [];
    public List<StubSubscriptionEvent> SubscriptionEvents { get; } = [];

    public void AddSubscriptionEvent(StubUser user, string type, string? details, decimal? amountRub = null) =>
        SubscriptionEvents.Add(new StubSubscriptionEvent(SubscriptionEvents.Count + 1, user.Id, type, details, amountRub, DateTime.UtcNow));

    /// <summary>
    /// Marks a payment paid once: credits the package's баллы, or starts the plan for 30 days with
    /// fresh usage and its bonus баллы; the user is notified. Call under <see cref="Gate"/>.
    /// </summary>
    public void MarkPaid(StubPayment payment)
    {
        if (payment.Status == "Succeeded" || FindUser(payment.UserId) is not { } user)
            return;
        payment.Status = "Succeeded";
        if (payment.PlanId is null)
        {
            Credit(user, payment.Ballots, "purchase", $"Покупка пакета: {payment.Ballots} баллов");
            Notify(user, "Оплата получена", $"Начислено {payment.Ballots} баллов.", "Success");
            return;
        }

        var plan = Plans.First(p => p.PlanId == payment.PlanId);
        var renewed = HasActivePlan(user) && user.PlanId == plan.PlanId;
        user.PlanId = plan.PlanId;
        user.PlanPeriodStart = DateTime.UtcNow;
        user.PlanPeriodEnd = DateTime.UtcNow.AddDays(30);
        user.CancelAtPeriodEnd = false;
        user.Usage.Clear();
        AddSubscriptionEvent(user, renewed ? "renewed" : "started", $"Подписка {plan.Title}", payment.AmountRub);
        if (plan.BonusBallots > 0)
        {
            Credit(user, plan.BonusBallots, "bonus", $"Бонус подписки {plan.Title}: {plan.BonusBallots} баллов");
            AddSubscriptionEvent(user, "bonusballotscredited", $"Начислено {plan.BonusBallots} бонусных баллов");
        }
        Notify(user, "Подписка активна", $"Подписка {plan.Title} действует до {user.PlanPeriodEnd:dd.MM.yyyy}.", "Success");
    }
}
