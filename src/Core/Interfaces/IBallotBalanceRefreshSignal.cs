namespace ZENVEVAN.Core.Interfaces;

/// <summary>Сигнал обновить отображаемый баланс.</summary>
public interface IBallotBalanceRefreshSignal
{
    event EventHandler? RefreshRequested;

    void RequestRefresh();
}
