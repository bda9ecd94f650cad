using ZENVEVAN.Core.Models.Moderation;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>Очередь отправки локальных записей на модерацию.</summary>
public interface ISuggestionSyncService
{
    Task EnqueueTeacherSuggestionAsync(LocalTeacherEntry entry);

    Task EnqueueWorkTypeSuggestionAsync(LocalWorkTypeEntry entry);
}
