namespace ZENVEVAN.Core.DTO.Subscriptions;

/// <summary>Ответ сервера о доступе к задаче ассистента.</summary>
public sealed class AssistantTaskAccessDto
{
    public bool Allowed { get; set; }

    /// <summary>Причина отказа, например "subscription_limit_reached".</summary>
    public string? Reason { get; set; }

    public string? PlanLabel { get; set; }

    public int? Limit { get; set; }

    public int? Used { get; set; }

    public int? RemainingQuota { get; set; }

    public DateTime? RenewDate { get; set; }
}
