namespace ZENVEVAN.Core.DTO.Subscriptions;

/// <summary>Текущая подписка пользователя и настройки подписок сервера.</summary>
public sealed class CurrentSubscriptionDto
{
    public bool SubscriptionsEnabled { get; set; }

    public bool AssistantRequireSubscription { get; set; }

    public bool IsActive { get; set; }

    public string DisplayName { get; set; } = string.Empty;

    public string BadgeLabel { get; set; } = string.Empty;

    public DateTime? CurrentPeriodEnd { get; set; }

    public DateTime? NextBillingAt { get; set; }

    public bool CancelAtPeriodEnd { get; set; }
}
