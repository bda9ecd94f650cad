using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Core.Helpers;

/// <summary>Форматы, которые пользователь может выбрать для сохранения работы.</summary>
public static class UserExportFormats
{
    public static IReadOnlyList<ExportFormat> Selectable { get; } = [ExportFormat.Docx, ExportFormat.Markdown];
}
