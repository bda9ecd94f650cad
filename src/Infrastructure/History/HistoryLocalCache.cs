using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Options;
using ZENVEVAN.Core.Utilities;
using ZENVEVAN.Infrastructure.Services;

namespace ZENVEVAN.Infrastructure.History;

/// <summary>
/// Files of history entries rendered on this device (folder "history-cache"). Each file carries the
/// entry's date as its write time, so it is removed once the server's retention period has passed.
/// </summary>
public sealed class HistoryLocalCache(GenerationHistoryOptions options) : IHistoryLocalCacheCleanup
{
    public static string Folder
    {
        get
        {
            var dir = AppDataPaths.File("history-cache");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string PathFor(Guid entryId, string extension) => Path.Combine(Folder, $"{entryId:N}.{extension}");

    public void CleanupExpiredFiles()
    {
        var limit = DateTime.UtcNow.AddDays(-GenerationHistoryRetention.NormalizeDays(options.RetentionDays));
        foreach (var file in new DirectoryInfo(Folder).EnumerateFiles())
        {
            if (file.LastWriteTimeUtc >= limit)
                continue;
            try
            {
                file.Delete();
            }
            catch (IOException)
            {
                // Still open in a viewer; the next start removes it.
            }
        }
    }
}
