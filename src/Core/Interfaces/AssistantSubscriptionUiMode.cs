namespace ZENVEVAN.Core.Interfaces;

public enum AssistantSubscriptionUiMode
{
    NoSubscription,
    LimitExhausted,
    IncludedInSubscription,

    /// <summary>Подписка не требуется: функция доступна без ограничений.</summary>
    LegacyNoGating
}
