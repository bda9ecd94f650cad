using ZENVEVAN.Core.Interfaces;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;

namespace ZenveVan.Mac.Services;

/// <summary>Диалоги файлов через Avalonia StorageProvider (без System.Windows.Forms).</summary>
public sealed class MacDialogService : IDialogService
{
    private static Window? GetMainWindow()
    {
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            return desktop.MainWindow;
        return null;
    }

    /// <summary>
    /// Synchronous wrappers wait for the async picker; on the UI thread, which the picker needs, a
    /// nested frame keeps that thread working meanwhile.
    /// </summary>
    public string[]? OpenFileDialog(string filter, bool multiselect)
        => UiThreadWait.Wait(OpenFileDialogAsync(filter, multiselect));

    public string? SaveFileDialog(string filter, string defaultFileName)
        => UiThreadWait.Wait(SaveFileDialogAsync(filter, defaultFileName));

    public async Task<string[]?> OpenFileDialogAsync(string filter, bool multiselect, CancellationToken cancellationToken = default)
    {
        // With no classic desktop lifetime or no main window there is no storage provider, and the
        // dialog returns null as if cancelled.
        var provider = GetMainWindow()?.StorageProvider;
        if (provider is null)
            return null;

        var fileTypes = ParseFilter(filter);
        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = multiselect,
            FileTypeFilter = fileTypes
        });

        // The token is checked only after the picker closes; the picker itself cannot be
        // cancelled.
        cancellationToken.ThrowIfCancellationRequested();
        return files?.Select(f => f.Path.LocalPath).ToArray();
    }

    public async Task<string?> SaveFileDialogAsync(string filter, string defaultFileName, CancellationToken cancellationToken = default)
    {
        var provider = GetMainWindow()?.StorageProvider;
        if (provider is null)
            return null;

        var fileTypes = ParseFilter(filter);
        var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = defaultFileName,
            FileTypeChoices = fileTypes
        });

        cancellationToken.ThrowIfCancellationRequested();
        return file?.Path.LocalPath;
    }

    private static IReadOnlyList<FilePickerFileType>? ParseFilter(string? filter)
    {
        if (string.IsNullOrWhiteSpace(filter))
            return null;

        // WinForms-style: "Label|*.pdf;*.docx" pairs
        var parts = filter.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var types = new List<FilePickerFileType>();

        // Takes label and pattern pairs; an odd trailing label with no patterns is ignored.
        // Example: "PDF|*.pdf;*.docx" gives type PDF with patterns "*.pdf" and "*.docx".
        for (var i = 0; i + 1 < parts.Length; i += 2)
        {
            var label = parts[i];
            // The patterns stay globs as written ("*.pdf"); a bare ".pdf" would match no file name.
            var patterns = parts[i + 1].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToList();
            types.Add(new FilePickerFileType(label) { Patterns = patterns });
        }

        return types.Count > 0 ? types : null;
    }
}
