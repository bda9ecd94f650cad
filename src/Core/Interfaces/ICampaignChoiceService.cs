namespace ZENVEVAN.Core.Interfaces;

/// <summary>Показ выбора стартового сценария один раз.</summary>
public interface ICampaignChoiceService
{
    Task<bool> ShouldShowAsync();

    Task MarkCompletedAsync();
}
