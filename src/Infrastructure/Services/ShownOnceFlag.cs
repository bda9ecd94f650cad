using ZENVEVAN.Core.Interfaces;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>
/// A screen shown until it is marked completed (the onboarding tour, the campaign choice); the
/// mark is kept in the settings under its own key.
/// </summary>
public sealed class ShownOnceFlag(ISettingsPersistence settings, string key) : IOnboardingService, ICampaignChoiceService
{
    public async Task<bool> ShouldShowAsync()
    {
        await settings.LoadAsync().ConfigureAwait(false);
        return !settings.Get<bool>(key);
    }

    public async Task MarkCompletedAsync()
    {
        settings.Set(key, true);
        await settings.SaveAsync().ConfigureAwait(false);
    }
}
