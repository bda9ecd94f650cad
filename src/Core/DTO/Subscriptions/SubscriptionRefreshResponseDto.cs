namespace ZENVEVAN.Core.DTO.Subscriptions;

/// <summary>Текущая подписка и использование одним ответом.</summary>
public sealed class SubscriptionRefreshResponseDto
{
    public CurrentSubscriptionDto? Current { get; set; }

    public SubscriptionUsageResponseDto? Usage { get; set; }
}
