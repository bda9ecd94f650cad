/*
 * Writes generated text, together with its student, teacher and request, to a path in a given
 * format. A second call packs an existing DOCX into a zip and returns a string; its other inputs
 * are optional.
 */
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>Экспорт сгенерированной работы в файл.</summary>
public interface IExportService
{
    Task ExportAsync(string path, ExportFormat format, Student student, Teacher teacher, WorkRequest workRequest, string text);

    Task<string> ExportToZipAsync(string docxPath, Student? student, Teacher? teacher, WorkRequest? workRequest, CancellationToken cancellationToken);
}
