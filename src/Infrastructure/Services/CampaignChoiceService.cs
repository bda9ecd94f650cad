using ZENVEVAN.Core.Interfaces;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>Выбор стартового сценария показывается, пока в настройках нет отметки о сделанном выборе.</summary>
public sealed class CampaignChoiceService(ISettingsPersistence settings) : ICampaignChoiceService
{
    private const string Key = "CampaignChoice:Completed";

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
