/*
 * Writes a DOCX preview to a new file under the temp folder through IExportService and returns its
 * path. Missing student, teacher or work data are replaced by empty objects.
 */
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Infrastructure.Export;

/// <summary>Предпросмотр: тот же DOCX, что и при сохранении, во временной папке ZenveVan/preview.</summary>
public sealed class PreviewService(IExportService export) : IPreviewService
{
    public async Task<string> GeneratePreviewAsync(string generatedText, Student? student, Teacher? teacher, WorkRequest? workRequest, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A GUID in "N" format gives every call its own file name, so one preview never overwrites
        // another.
        var path = Path.Combine(Path.GetTempPath(), "ZenveVan", "preview", $"Предпросмотр_{Guid.NewGuid():N}.docx");
        await export.ExportAsync(path, ExportFormat.Docx, student ?? new Student(), teacher ?? new Teacher(), workRequest ?? new WorkRequest(), generatedText)
            .ConfigureAwait(false);
        return path;
    }
}
