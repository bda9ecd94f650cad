using ZENVEVAN.Core.Interfaces;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>Сообщает подписчикам, что баланс баллов изменился на сервере и его нужно перечитать.</summary>
public sealed class BallotBalanceRefreshSignal : IBallotBalanceRefreshSignal
{
    public event EventHandler? RefreshRequested;

    public void RequestRefresh() => RefreshRequested?.Invoke(this, EventArgs.Empty);
}
