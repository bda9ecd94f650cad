namespace ZENVEVAN.Core.Interfaces;

/// <summary>Проверка обновлений клиента.</summary>
public interface IAutoUpdateService
{
    void ScheduleCheckOnStartup();

    Task CheckAndApplyUpdatesAsync(CancellationToken cancellationToken = default);
}
