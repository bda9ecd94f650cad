namespace ZENVEVAN.Core.Interfaces;

/// <summary>Показ вводного тура один раз.</summary>
public interface IOnboardingService
{
    Task<bool> ShouldShowAsync();

    Task MarkCompletedAsync();
}
