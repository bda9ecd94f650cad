/*
 * Maps each subscription operation to one call on the shared ApiClient under /api/subscriptions.
 * Reads go through GetAsync, and cancel and purchase go through PostAsync. Each response is
 * deserialised into its DTO, and every method passes the caller's cancellation token on. The class
 * keeps no state, so its methods can be called in any order.
 */
using ZENVEVAN.Core.DTO.Subscriptions;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models.Assistant;
using ZENVEVAN.Infrastructure.Http;

namespace ZENVEVAN.Infrastructure.Billing;

/// <summary>Subscription endpoints of the API server for the signed-in user.</summary>
public sealed class SubscriptionClient(ApiClient api) : ISubscriptionClient
{
    private const string Base = "/api/subscriptions";

    public Task<SubscriptionRefreshResponseDto> RefreshAsync(CancellationToken cancellationToken) =>
        api.GetAsync<SubscriptionRefreshResponseDto>(Base + "/refresh", cancellationToken);

    /// <summary>
    /// Page and page size are put into the query string as given, with no range checks here.
    /// </summary>
    public async Task<IReadOnlyList<SubscriptionTransactionDto>> GetTransactionsAsync(int page, int pageSize, CancellationToken cancellationToken) =>
        await api.GetAsync<List<SubscriptionTransactionDto>>($"{Base}/transactions?page={page}&pageSize={pageSize}", cancellationToken)
            .ConfigureAwait(false);

    public async Task<IReadOnlyList<SubscriptionPlanDto>> GetPlansAsync(CancellationToken cancellationToken) =>
        await api.GetAsync<List<SubscriptionPlanDto>>(Base + "/plans", cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Cancel sends no request body; null is passed as the payload.
    /// </summary>
    public Task<SubscriptionCancelResponseDto> CancelAsync(CancellationToken cancellationToken) =>
        api.PostAsync<SubscriptionCancelResponseDto>(Base + "/cancel", null, cancellationToken);

    public Task<CurrentSubscriptionDto> GetCurrentAsync(CancellationToken cancellationToken) =>
        api.GetAsync<CurrentSubscriptionDto>(Base + "/current", cancellationToken);

    /// <summary>
    /// The result type is nullable, so callers must allow for a null usage response.
    /// </summary>
    public Task<SubscriptionUsageResponseDto?> GetUsageAsync(CancellationToken cancellationToken) =>
        api.GetAsync<SubscriptionUsageResponseDto?>(Base + "/usage", cancellationToken);

    /// <summary>The same idempotency key returns the payment already created for it.</summary>
    public Task<SubscriptionPurchaseResponseDto> PurchaseAsync(string planId, string idempotencyKey, CancellationToken cancellationToken) =>
        api.PostAsync<SubscriptionPurchaseResponseDto>(Base + "/purchase", new { planId, idempotencyKey }, cancellationToken);

    /// <summary>
    /// The enum's name, not its number, becomes the last path segment, because interpolating an
    /// enum calls its ToString.
    /// </summary>
    public Task<AssistantTaskAccessDto> GetTaskAccessAsync(AssistantTaskType taskType, CancellationToken cancellationToken) =>
        api.GetAsync<AssistantTaskAccessDto>($"{Base}/access/{taskType}", cancellationToken);
}
