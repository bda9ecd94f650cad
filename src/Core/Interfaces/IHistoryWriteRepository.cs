namespace ZENVEVAN.Core.Interfaces;

/// <summary>Изменение истории генераций.</summary>
public interface IHistoryWriteRepository
{
    Task DeleteAsync(Guid id);
}
