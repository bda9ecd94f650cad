/*
 * On each 30-second tick while a session exists, fetches grants, shows one success toast per
 * grant, and requests a single balance refresh when any grant arrived.
 */
using Microsoft.Extensions.Logging;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Infrastructure.Http;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>While signed in, fetches баллы granted by a moderator, shows a toast and refreshes the balance.</summary>
public sealed class ModeratorGrantNotificationWorker(
    ApiClient api,
    AuthSessionStore session,
    InAppToastService toasts,
    IBallotBalanceRefreshSignal balance,
    ILogger<ModeratorGrantNotificationWorker> logger)
    : PollingWorker(TimeSpan.FromSeconds(30), logger)
{
    public sealed record GrantDto(int Ballots, string Reason);

    protected override async Task TickAsync(CancellationToken ct)
    {
        // When signed out, the request is skipped entirely until the next tick.
        if (session.Current is null)
            return;
        var grants = await api.GetAsync<List<GrantDto>>("/api/balance/grants", ct).ConfigureAwait(false);
        // For example, a grant of 50 with the reason Bonus shows "+50 баллов: Bonus".
        foreach (var g in grants)
            toasts.Show("Начислены баллы", $"+{g.Ballots} баллов: {g.Reason}", InAppToastKind.Success);
        if (grants.Count > 0)
            balance.RequestRefresh();
    }
}
