namespace ZENVEVAN.Core.DTO.Subscriptions;

/// <summary>Использование лимитов подписки за текущий период.</summary>
public sealed class SubscriptionUsageResponseDto
{
    public IReadOnlyList<SubscriptionUsageItemDto> Items { get; set; } = [];
}
