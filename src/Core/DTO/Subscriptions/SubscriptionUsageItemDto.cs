namespace ZENVEVAN.Core.DTO.Subscriptions;

/// <summary>Использование одной функции; Limit ≤ 0 — без ограничения.</summary>
public sealed class SubscriptionUsageItemDto
{
    public string FeatureKey { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public int Used { get; set; }

    public int Limit { get; set; }
}
