/*
 * Buys a given plan directly, or opens a purchase dialog with an optional preferred plan id; both
 * return a bool outcome.
 */
using ZENVEVAN.Core.DTO.Subscriptions;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>Выбор и оплата тарифа подписки.</summary>
public interface ISubscriptionUiService
{
    Task<bool> PurchasePlanAsync(SubscriptionPlanDto plan, CancellationToken cancellationToken = default);

    Task<bool> ShowPurchaseDialogAsync(string? preferredPlanId = null, CancellationToken cancellationToken = default);
}
