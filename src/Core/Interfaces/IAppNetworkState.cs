namespace ZENVEVAN.Core.Interfaces;

/// <summary>Признак активных сетевых запросов.</summary>
public interface IAppNetworkState
{
    bool IsBusy { get; }

    event EventHandler<bool>? BusyChanged;

    /// <summary>Отмечает запрос; счётчик уменьшается при Dispose.</summary>
    IDisposable BeginBusy();
}
