using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Options;
using ZENVEVAN.Infrastructure.Http;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>Записывает флаги ассистента с сервера в зарегистрированный экземпляр AssistantOptions.</summary>
public sealed class AssistantFeatureSyncService(ApiClient api, AssistantOptions options) : IAssistantFeatureSyncService
{
    private sealed record FeaturesResponse(bool Enabled, AssistantFeatureFlags? Features);

    public async Task SyncFromServerAsync()
    {
        // A failed call throws before any assignment, so the options keep their previous values.
        var response = await api.GetAsync<FeaturesResponse>("/api/assistant/features").ConfigureAwait(false);
        options.Enabled = response.Enabled;
        // A missing feature set resets to defaults instead of keeping the previous flags.
        options.Features = response.Features ?? new AssistantFeatureFlags();
    }
}
