/*
 * Carries out preview-related UI actions by delegating to the export, preview, dialog and launcher
 * services. Opening a document and showing a preview both end in OpenWithDefaultApp. That method
 * requires an existing file, hands the path to the launcher, and logs and rethrows any launch
 * failure. Saving asks the dialog service for a target path and copies the source file there.
 */
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using Microsoft.Extensions.Logging;

namespace ZenveVan.Mac.Services;

public sealed class MacPreviewUiService : IPreviewUiService
{
    private readonly IExportService _exportService;
    private readonly IPreviewService _previewService;
    private readonly IDialogService _dialogs;
    private readonly ISafeLauncherService _safeLauncher;
    private readonly ILogger<MacPreviewUiService> _logger;

    public MacPreviewUiService(
        IExportService exportService,
        IPreviewService previewService,
        IDialogService dialogs,
        ISafeLauncherService safeLauncher,
        ILogger<MacPreviewUiService> logger)
    {
        _exportService = exportService;
        _previewService = previewService;
        _dialogs = dialogs;
        _safeLauncher = safeLauncher;
        _logger = logger;
    }

    public Task OpenDocxAsync(string docxPath, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once up front; the launch itself cannot be cancelled.
        cancellationToken.ThrowIfCancellationRequested();
        OpenWithDefaultApp(docxPath);
        return Task.CompletedTask;
    }

    public async Task<string> ExportToZipAsync(string docxPath, Student? student, Teacher? teacher, WorkRequest? workRequest, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return await _exportService.ExportToZipAsync(docxPath, student, teacher, workRequest, cancellationToken).ConfigureAwait(false);
    }

    public async Task<string?> SaveFileAsync(string sourcePath, string suggestedFileName, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!File.Exists(sourcePath))
            throw new FileNotFoundException("Исходный файл не найден.", sourcePath);

        // The filter uses the "label|patterns" form. A null or blank result means the user
        // cancelled, so the method returns null without copying.
        var target = await _dialogs.SaveFileDialogAsync("Документы|*.docx;*.pdf;*.md", suggestedFileName, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(target))
            return null;

        // Any existing file at the chosen target is replaced.
        File.Copy(sourcePath, target, overwrite: true);
        return target;
    }

    public async Task ShowPreviewAsync(string generatedText, Student? student, Teacher? teacher, WorkRequest? workRequest, CancellationToken cancellationToken = default)
    {
        // Cancellation is left to the preview service through the token. The returned path is then
        // checked for existence before opening.
        var previewPath = await _previewService.GeneratePreviewAsync(generatedText, student, teacher, workRequest, cancellationToken).ConfigureAwait(false);
        OpenWithDefaultApp(previewPath);
    }

    private void OpenWithDefaultApp(string path)
    {
        // Rejects an empty path or a missing file before the launcher is called.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new FileNotFoundException("Файл не найден.", path);

        try
        {
            _safeLauncher.OpenLocalFile(path);
        }
        catch (Exception ex)
        {
            // Logged here and then rethrown, so callers still see the failure.
            _logger.LogError(ex, "Не удалось открыть файл {Path}", path);
            throw;
        }
    }
}
