using Microsoft.Extensions.Logging;
using ZENVEVAN.Infrastructure.Services;

namespace ZENVEVAN.Infrastructure.Moderation;

/// <summary>Uploads pending local suggestions at start and then every minute.</summary>
public sealed class SuggestionSyncBackgroundWorker(SuggestionSyncService sync, ILogger<SuggestionSyncBackgroundWorker> logger)
    : PollingWorker(TimeSpan.FromMinutes(1), logger)
{
    protected override Task TickAsync(CancellationToken ct) => sync.SyncPendingAsync();
}
