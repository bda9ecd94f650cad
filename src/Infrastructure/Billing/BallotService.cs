using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Infrastructure.Http;

namespace ZENVEVAN.Infrastructure.Billing;

/// <summary>
/// Balance and баллы history of the signed-in user; the server identifies the user by the bearer
/// token, so the user id only names whose data the caller expects.
/// </summary>
public sealed class BallotService(ApiClient api) : IBallotService
{
    private sealed record BalanceResponse(int Balance);

    public async Task<int> GetBalanceAsync(Guid userId, CancellationToken cancellationToken = default) =>
        (await api.GetAsync<BalanceResponse>("/api/balance", cancellationToken).ConfigureAwait(false)).Balance;

    /// <summary>Newest first, at most <paramref name="limit"/> entries.</summary>
    public async Task<IReadOnlyList<BallotTransaction>> GetHistoryAsync(Guid userId, int limit) =>
        await api.GetAsync<List<BallotTransaction>>($"/api/balance/transactions?limit={limit}").ConfigureAwait(false);
}
