namespace ZENVEVAN.Core.Interfaces;

/// <summary>Удаление просроченных файлов локального кэша истории.</summary>
public interface IHistoryLocalCacheCleanup
{
    void CleanupExpiredFiles();
}
