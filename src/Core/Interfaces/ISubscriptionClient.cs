/*
 * Covers reading the subscription (current plan, usage, plans, paged transactions, access per
 * assistant task) and changing it (purchase, cancel, refresh). Every call takes a cancellation
 * token.
 */
using ZENVEVAN.Core.DTO.Subscriptions;
using ZENVEVAN.Core.Models.Assistant;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>HTTP-клиент подписок сервера.</summary>
public interface ISubscriptionClient
{
    Task<SubscriptionRefreshResponseDto> RefreshAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<SubscriptionTransactionDto>> GetTransactionsAsync(int page, int pageSize, CancellationToken cancellationToken);

    Task<IReadOnlyList<SubscriptionPlanDto>> GetPlansAsync(CancellationToken cancellationToken);

    Task<SubscriptionCancelResponseDto> CancelAsync(CancellationToken cancellationToken);

    Task<CurrentSubscriptionDto> GetCurrentAsync(CancellationToken cancellationToken);

    /// <summary>
    /// The result is nullable, so callers must handle a missing usage answer.
    /// </summary>
    Task<SubscriptionUsageResponseDto?> GetUsageAsync(CancellationToken cancellationToken);

    /// <summary>
    /// By the usual convention, an idempotency key marks retries of one purchase so they are not
    /// charged twice; a new purchase needs a fresh key.
    /// </summary>
    Task<SubscriptionPurchaseResponseDto> PurchaseAsync(string planId, string idempotencyKey, CancellationToken cancellationToken);

    Task<AssistantTaskAccessDto> GetTaskAccessAsync(AssistantTaskType taskType, CancellationToken cancellationToken);
}
