using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>Экспорт записи истории в файл.</summary>
public interface IHistoryExportService
{
    Task ExportAsync(GenerationHistoryEntry entry, string path, ExportFormat format);
}
