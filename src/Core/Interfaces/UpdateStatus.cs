namespace ZENVEVAN.Core.Interfaces;

/// <summary>Этап проверки обновлений; порядок значим: Checking..Available — проверка идёт.</summary>
public enum UpdateStatus
{
    Idle = 0,
    Checking,
    Available,
    UpToDate,
    Error
}
