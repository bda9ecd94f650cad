/*
 * Registers history, local dictionary and moderation-suggestion services and their background
 * workers, all as singletons.
 */
using Microsoft.Extensions.DependencyInjection;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Infrastructure.History;
using ZENVEVAN.Infrastructure.Moderation;
using ZENVEVAN.Infrastructure.Services;

namespace ZENVEVAN.Infrastructure;

public static partial class DependencyInjection
{
    static partial void AddHistoryServices(IServiceCollection services)
    {
        // HistoryRepository is registered once as a concrete type, and both the read and the write
        // interface resolve to it. Reads therefore see data written through the other interface on
        // the same object.
        services.AddSingleton<HistoryRepository>();
        services.AddSingleton<IHistoryReadRepository>(sp => sp.GetRequiredService<HistoryRepository>());
        services.AddSingleton<IHistoryWriteRepository>(sp => sp.GetRequiredService<HistoryRepository>());
        services.AddSingleton<IHistoryExportService, HistoryExportService>();
        services.AddSingleton<IHistoryTagsStore, HistoryTagsStore>();
        services.AddSingleton<IHistoryLocalCacheCleanup, HistoryLocalCache>();

        services.AddSingleton<ILocalDictionaryStore, LocalDictionaryStore>();
        // The same pattern gives the suggestion submit client, the sync service and the reply
        // tracker one instance each behind both their class and their interface.
        services.AddSingleton<SuggestionSubmitClient>();
        services.AddSingleton<ISuggestionSubmitClient>(sp => sp.GetRequiredService<SuggestionSubmitClient>());
        services.AddSingleton<SuggestionSyncService>();
        services.AddSingleton<ISuggestionSyncService>(sp => sp.GetRequiredService<SuggestionSyncService>());
        services.AddSingleton<ModerationReplyNotificationTracker>();
        services.AddSingleton<IModerationReplyNotificationTracker>(sp => sp.GetRequiredService<ModerationReplyNotificationTracker>());
        // The three workers are registered only as concrete classes, so they can be resolved only
        // by that type.
        services.AddSingleton<SuggestionSyncBackgroundWorker>();
        services.AddSingleton<ModeratorReplyNotificationWorker>();
        services.AddSingleton<ModeratorGrantNotificationWorker>();
    }
}
