namespace ZENVEVAN.Core.Interfaces;

/// <summary>Проверка обновлений клиента.</summary>
public interface IAutoUpdateService
{
    UpdateStatus CurrentStatus { get; }

    /// <summary>Итог последней проверки, например «Установлена последняя версия».</summary>
    string StatusMessage { get; }

    void ScheduleCheckOnStartup();

    Task CheckAndApplyUpdatesAsync(CancellationToken cancellationToken = default);
}
