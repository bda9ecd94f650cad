// Stand-in for the product's API server (see README): subscription plans and the assistant access rule.
namespace ZenveVan.ApiStub;

public sealed record StubPlan(string PlanId, string Title, string Badge, decimal PriceRub, int BonusBallots, int MonthlyLimit, string[] Features);

public sealed partial class StubStore
{
    /// <summary>MonthlyLimit is per assistant feature; 0 means no cap.</summary>
    public static readonly StubPlan[] Plans =
    [
        new("student", "Student", "Student", 299, 100, 20,
            ["Все инструменты ассистента", "20 задач каждого вида в месяц", "100 бонусных баллов"]),
        new("student_plus", "Student+", "Student+", 799, 400, 0,
            ["Все инструменты ассистента без лимита", "400 бонусных баллов", "Приоритетная поддержка"])
    ];

    /// <summary>Feature keys of the client's gate, by AssistantTaskType name.</summary>
    public static string FeatureKey(string taskType) => taskType == "PracticePack" ? "Practice" : taskType;

    public bool SubscriptionRequired =>
        Configuration.GetValue("Stub:SubscriptionsEnabled", true) &&
        Configuration.GetValue("Stub:AssistantRequireSubscription", true);

    public static bool HasActivePlan(StubUser user) => user.PlanId is not null && user.PlanPeriodEnd > DateTime.UtcNow;

    /// <summary>Null when the user may run the task, otherwise the refusal code; call under <see cref="Gate"/>.</summary>
    public string? AssistantAccessError(StubUser user, string taskType)
    {
        if (!SubscriptionRequired)
            return null;
        if (!HasActivePlan(user))
            return "subscription_required";
        var limit = Plans.First(p => p.PlanId == user.PlanId).MonthlyLimit;
        return limit > 0 && user.Usage.GetValueOrDefault(FeatureKey(taskType)) >= limit ? "subscription_limit_reached" : null;
    }
}
