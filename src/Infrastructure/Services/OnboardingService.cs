using ZENVEVAN.Core.Interfaces;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>Вводный тур показывается, пока в настройках нет отметки о его завершении.</summary>
public sealed class OnboardingService(ISettingsPersistence settings) : IOnboardingService
{
    private const string Key = "Onboarding:Completed";

    public async Task<bool> ShouldShowAsync()
    {
        await settings.LoadAsync().ConfigureAwait(false);
        return !settings.Get<bool>(Key);
    }

    public async Task MarkCompletedAsync()
    {
        settings.Set(Key, true);
        await settings.SaveAsync().ConfigureAwait(false);
    }
}
