namespace ZENVEVAN.Core.DTO.Subscriptions;

/// <summary>Тариф подписки.</summary>
public sealed class SubscriptionPlanDto
{
    public string PlanId { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string Badge { get; set; } = string.Empty;

    /// <summary>Цена за месяц в рублях.</summary>
    public decimal PriceRub { get; set; }

    public decimal Price => PriceRub;

    /// <summary>Бонусные баллы, начисляемые каждый месяц.</summary>
    public int BonusBallots { get; set; }

    public IEnumerable<string> Features { get; set; } = [];
}
