namespace ZENVEVAN.Core.DTO;

/// <summary>Ответ POST /api/payment/create.</summary>
public sealed class PaymentResult
{
    public bool Success { get; set; }

    public string? PaymentUrl { get; set; }

    public string? ErrorMessage { get; set; }

    public string? PaymentId { get; set; }
}
