namespace ZENVEVAN.Core.DTO.Subscriptions;

/// <summary>Событие истории подписки.</summary>
public sealed class SubscriptionTransactionDto
{
    public long Id { get; set; }

    /// <summary>started, renewed, cancelled, expired, planchanged, bonusballotscredited, renewalfailed.</summary>
    public string Type { get; set; } = string.Empty;

    public string? Details { get; set; }

    public decimal? AmountRub { get; set; }

    public DateTime CreatedAt { get; set; }
}
