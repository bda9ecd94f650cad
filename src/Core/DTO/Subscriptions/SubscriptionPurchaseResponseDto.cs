namespace ZENVEVAN.Core.DTO.Subscriptions;

/// <summary>Созданный платёж за подписку.</summary>
public sealed class SubscriptionPurchaseResponseDto
{
    public bool Success { get; set; }

    public string? PaymentUrl { get; set; }

    public string? ErrorMessage { get; set; }

    /// <summary>Идентификатор для GET /api/payment/status/{id}.</summary>
    public string? InternalPaymentId { get; set; }
}
