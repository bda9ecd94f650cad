/*
 * Reads one user's ballot balance and their transaction history, with a count limit.
 */
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>Баланс и история баллов.</summary>
public interface IBallotService
{
    Task<int> GetBalanceAsync(Guid userId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<BallotTransaction>> GetHistoryAsync(Guid userId, int limit);
}
