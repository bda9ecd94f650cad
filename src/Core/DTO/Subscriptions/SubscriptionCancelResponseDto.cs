namespace ZENVEVAN.Core.DTO.Subscriptions;

/// <summary>Результат отмены подписки.</summary>
public sealed class SubscriptionCancelResponseDto
{
    public bool Success { get; set; }

    public string? ErrorMessage { get; set; }

    public bool CancelAtPeriodEnd { get; set; }

    /// <summary>До какого момента сохраняется доступ.</summary>
    public DateTime? AccessUntil { get; set; }
}
