/*
 * Loads the generation history into a searchable, tag-filterable list and lets the user tag,
 * export, preview and delete entries. LoadAsync reads every entry, orders them newest first, wraps
 * each as a list item and attaches the tags kept in the local tag store under the entry id.
 * Entries holds everything loaded, and FilteredEntries is rebuilt from it whenever the search
 * text, the tag filter, an item's tags or the list itself changes. Tag edits and deletes update
 * the item and the tag store, then rebuild AvailableTags and the filtered list in that order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Options;
using ZENVEVAN.Core.Utilities;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace ZenveVan.Mac.ViewModels;

public partial class HistoryViewModel : ViewModelBase
{
    /// <summary>
    /// Reads and deletes go through separate repositories, while tags are held only in the local
    /// store, keyed by entry id.
    /// </summary>
    private readonly IHistoryReadRepository _history;
    private readonly IHistoryWriteRepository _historyWrite;
    private readonly IHistoryExportService _historyExport;
    private readonly IHistoryTagsStore _tagsStore;
    private readonly IPreviewUiService _previewUi;
    private readonly IDialogService _dialogs;
    private readonly IUserNotificationService _notifications;
    private readonly ILogger<HistoryViewModel> _logger;
    /// <summary>
    /// Normalized once in the constructor, then passed to every list item built by LoadAsync and
    /// shown in RetentionHint.
    /// </summary>
    private readonly int _retentionDays;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string _searchQuery = string.Empty;
    /// <summary>
    /// Null or whitespace means no tag filter; any change refreshes ActiveTagFilterLabel and
    /// refilters through OnActiveTagFilterChanged.
    /// </summary>
    [ObservableProperty] private string? _activeTagFilter;
    [ObservableProperty] private string _newTagText = string.Empty;
    /// <summary>
    /// The item that AddTag and RemoveTag act on; a change re-evaluates whether AddTag can run.
    /// </summary>
    [ObservableProperty] private GenerationHistoryListItem? _selectedEntry;

    /// <summary>
    /// FilteredEntries is derived from Entries by RefreshFilteredEntries, so add or remove items in
    /// Entries and then refresh rather than editing FilteredEntries directly.
    /// </summary>
    public ObservableCollection<GenerationHistoryListItem> Entries { get; } = new();
    public ObservableCollection<GenerationHistoryListItem> FilteredEntries { get; } = new();
    public ObservableCollection<string> AvailableTags { get; } = new();

    public HistoryViewModel(
        IHistoryReadRepository history,
        IHistoryWriteRepository historyWrite,
        IHistoryExportService historyExport,
        IHistoryTagsStore tagsStore,
        IPreviewUiService previewUi,
        IDialogService dialogs,
        IUserNotificationService notifications,
        GenerationHistoryOptions historyOptions,
        ILogger<HistoryViewModel> logger)
    {
        _history = history;
        _historyWrite = historyWrite;
        _historyExport = historyExport;
        _tagsStore = tagsStore;
        _previewUi = previewUi;
        _dialogs = dialogs;
        _notifications = notifications;
        _logger = logger;
        _retentionDays = GenerationHistoryRetention.NormalizeDays(historyOptions.RetentionDays);
    }

    public string RetentionHint =>
        $"Генерации хранятся {_retentionDays} дн. на сервере. Метки сохраняются на этом устройстве.";

    public string ActiveTagFilterLabel =>
        string.IsNullOrWhiteSpace(ActiveTagFilter) ? "Все метки" : $"Метка: #{ActiveTagFilter}";

    /// <summary>
    /// Keeps IsLoading true for the whole call; ConfigureAwait(true) resumes on the captured
    /// context, where the bound collections are changed.
    /// </summary>
    public async Task LoadAsync()
    {
        IsLoading = true;
        StatusMessage = null;

        try
        {
            var entries = await _history.GetAllAsync().ConfigureAwait(true);
            // Cleared after the await, so overlapping loads (hub tabs) never add their rows twice;
            // on failure the catch clears both lists.
            Entries.Clear();
            foreach (var entry in entries.OrderByDescending(x => x.Timestamp))
            {
                var item = GenerationHistoryListItem.FromEntry(entry, _retentionDays);
                // ToList gives each item its own list, which AddTag and RemoveTag later replace
                // rather than mutate.
                item.Tags = _tagsStore.GetTags(entry.Id).ToList();
                Entries.Add(item);
            }

            // The filter runs only after Entries is fully rebuilt, because it reads from Entries.
            RebuildAvailableTags();
            RefreshFilteredEntries();

            if (Entries.Count == 0)
                StatusMessage = "История пуста. Записи появятся после успешной генерации.";
            else if (FilteredEntries.Count == 0)
                StatusMessage = "Ничего не найдено по текущему фильтру.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load history");
            Entries.Clear();
            FilteredEntries.Clear();
            // The same mapped text becomes the status line and the error notification.
            StatusMessage = GetUserMessage(ex);
            _notifications.ShowError(StatusMessage);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void SetTagFilter(string? tag)
    {
        ActiveTagFilter = tag;
    }

    [RelayCommand]
    private void ClearTagFilter()
    {
        ActiveTagFilter = null;
    }

    private bool CanAddTag() => SelectedEntry != null && !string.IsNullOrWhiteSpace(NewTagText);

    [RelayCommand(CanExecute = nameof(CanAddTag))]
    private void AddTag()
    {
        if (SelectedEntry == null)
            return;

        // Surrounding spaces go first, then leading '#': "  #draft " becomes "draft", while "##"
        // becomes empty and the method returns without change.
        var tag = NewTagText.Trim().TrimStart('#');
        if (string.IsNullOrWhiteSpace(tag))
            return;

        // The duplicate check ignores case, so "Draft" is rejected when "draft" exists, and
        // nothing is saved.
        if (SelectedEntry.Tags.Any(t => t.Equals(tag, StringComparison.OrdinalIgnoreCase)))
        {
            _notifications.ShowWarning("Такая метка уже есть у этой записи.");
            return;
        }

        // A new list is assigned instead of appending, so the item sees a new Tags value.
        SelectedEntry.Tags = [.. SelectedEntry.Tags, tag];
        PersistTags(SelectedEntry);
        NewTagText = string.Empty;
        RebuildAvailableTags();
        RefreshFilteredEntries();
        AddTagCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void RemoveTag(string? tag)
    {
        if (string.IsNullOrWhiteSpace(tag) || SelectedEntry == null)
            return;

        // Removes every case variant of the tag, matching how AddTag compares; a new list is
        // assigned so the item raises its change and the chips update.
        SelectedEntry.Tags = SelectedEntry.Tags.Where(t => !t.Equals(tag, StringComparison.OrdinalIgnoreCase)).ToList();
        PersistTags(SelectedEntry);
        RebuildAvailableTags();
        RefreshFilteredEntries();
    }

    /// <summary>
    /// Hands the item's complete current tag list to the store under its entry id.
    /// </summary>
    private void PersistTags(GenerationHistoryListItem item)
    {
        _tagsStore.SetTags(item.Entry.Id, item.Tags);
    }

    private void RebuildAvailableTags()
    {
        AvailableTags.Clear();
        foreach (var tag in _tagsStore.GetAllKnownTags())
            AvailableTags.Add(tag);
    }

    /// <summary>
    /// Rebuilds the visible list from scratch and sets the status line to one of three states:
    /// empty history, no matches, or cleared.
    /// </summary>
    private void RefreshFilteredEntries()
    {
        FilteredEntries.Clear();
        foreach (var item in Entries.Where(MatchesFilter))
            FilteredEntries.Add(item);

        if (Entries.Count == 0)
            StatusMessage = "История пуста. Записи появятся после успешной генерации.";
        else if (FilteredEntries.Count == 0)
            StatusMessage = "Ничего не найдено по текущему фильтру.";
        else
            StatusMessage = null;
    }

    /// <summary>
    /// Both conditions must hold: with tag filter "exam" and query " lab ", an item needs an "exam"
    /// tag (case-insensitive equality) and "lab" inside its theme, work type, student name,
    /// discipline or any tag.
    /// </summary>
    private bool MatchesFilter(GenerationHistoryListItem item)
    {
        if (!string.IsNullOrWhiteSpace(ActiveTagFilter) &&
            !item.Tags.Any(t => t.Equals(ActiveTagFilter, StringComparison.OrdinalIgnoreCase)))
            return false;

        if (string.IsNullOrWhiteSpace(SearchQuery))
            return true;

        var q = SearchQuery.Trim();
        return item.Entry.Theme.Contains(q, StringComparison.OrdinalIgnoreCase)
               || item.Entry.WorkType.Contains(q, StringComparison.OrdinalIgnoreCase)
               || item.Entry.StudentName.Contains(q, StringComparison.OrdinalIgnoreCase)
               || item.Entry.Discipline.Contains(q, StringComparison.OrdinalIgnoreCase)
               || item.Tags.Any(t => t.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A null item gives false, so the download and preview commands are disabled without a
    /// selection.
    /// </summary>
    private bool CanDownloadItem(GenerationHistoryListItem? item) => item?.CanDownload == true;

    [RelayCommand(CanExecute = nameof(CanDownloadItem))]
    private async Task DownloadDocxAsync(GenerationHistoryListItem? item) =>
        await DownloadAsync(item, ExportFormat.Docx);

    [RelayCommand(CanExecute = nameof(CanDownloadItem))]
    private async Task DownloadMarkdownAsync(GenerationHistoryListItem? item) =>
        await DownloadAsync(item, ExportFormat.Markdown);

    [RelayCommand(CanExecute = nameof(CanDownloadItem))]
    private async Task PreviewDocxAsync(GenerationHistoryListItem? item)
    {
        // Repeats the CanExecute check, because the method can also be reached with an item whose
        // download is unavailable.
        if (item is not { CanDownload: true })
        {
            _notifications.ShowWarning("Срок хранения истёк или текст генерации недоступен.");
            return;
        }

        var entry = item.Entry;
        // A fresh GUID in the name keeps repeated previews of the same entry from overwriting each
        // other's file.
        var tempPath = Path.Combine(
            Path.GetTempPath(),
            $"aiyalp_history_{entry.Id}_{Guid.NewGuid():N}.docx");

        try
        {
            await _historyExport.ExportAsync(entry, tempPath, ExportFormat.Docx).ConfigureAwait(true);
            await _previewUi.OpenDocxAsync(tempPath).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Preview failed for history {Id}", entry.Id);
            _notifications.ShowError("Не удалось открыть предпросмотр: " + ex.Message);
        }
    }

    private async Task DownloadAsync(GenerationHistoryListItem? item, ExportFormat format)
    {
        if (item is not { CanDownload: true })
        {
            _notifications.ShowWarning("Срок хранения истёк или текст генерации недоступен.");
            return;
        }

        var entry = item.Entry;
        // Pdf maps to "pdf" and Markdown to "md"; Docx and any other value fall through to "docx".
        var ext = format switch
        {
            ExportFormat.Pdf => "pdf",
            ExportFormat.Markdown => "md",
            _ => "docx"
        };
        // Splitting on invalid file-name characters and dropping empty pieces turns "Lab/Report"
        // into "Lab_Report"; the result is then cut to 40 characters and stamped with the entry's
        // date as yyyyMMdd.
        var baseName = string.Join("_", entry.Theme.Split(Path.GetInvalidFileNameChars(),
            StringSplitOptions.RemoveEmptyEntries));
        if (baseName.Length > 40)
            baseName = baseName[..40];
        var fileName = $"AiYalp_{baseName}_{entry.Timestamp:yyyyMMdd}.{ext}";
        var path = await _dialogs.SaveFileDialogAsync($"Документы|*.{ext}", fileName);
        // A null or empty path means the dialog was cancelled, so nothing is exported and no
        // message is shown.
        if (string.IsNullOrEmpty(path))
            return;

        try
        {
            await _historyExport.ExportAsync(entry, path, format).ConfigureAwait(true);
            _notifications.ShowInfo("Файл сохранён.");
        }
        catch (Exception ex)
        {
            _notifications.ShowError("Не удалось сохранить: " + ex.Message);
        }
    }

    [RelayCommand]
    private async Task DeleteAsync(GenerationHistoryListItem? item)
    {
        if (item == null)
            return;

        // Server delete runs first; if it fails, local tags and the list stay untouched and the
        // error is shown.
        try
        {
            await _historyWrite.DeleteAsync(item.Entry.Id).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete history {Id}", item.Entry.Id);
            _notifications.ShowError("Не удалось удалить запись: " + ex.Message);
            return;
        }

        // Clears the stored tags for the removed id before AvailableTags is rebuilt from the
        // store.
        _tagsStore.SetTags(item.Entry.Id, Array.Empty<string>());
        Entries.Remove(item);
        // Dropping the selection keeps the tag commands from acting on a removed item and
        // re-evaluates AddTag through OnSelectedEntryChanged.
        if (SelectedEntry == item)
            SelectedEntry = null;
        RebuildAvailableTags();
        RefreshFilteredEntries();
        _notifications.ShowInfo("Запись удалена.");
    }

    /// <summary>
    /// Looks for status codes as text in an HttpRequestException message, checking 404 first, then
    /// 401 or 403, then 503 or "disabled"; a message holding both "404" and "503" therefore gets
    /// the 404 text, and any other exception falls back to the generic prefix plus its message.
    /// </summary>
    private static string GetUserMessage(Exception ex)
    {
        if (ex is HttpRequestException httpEx)
        {
            var msg = httpEx.Message;
            if (msg.Contains("404", StringComparison.Ordinal))
                return "История генераций недоступна на сервере. Список пуст.";
            if (msg.Contains("401", StringComparison.Ordinal) ||
                msg.Contains("403", StringComparison.Ordinal))
                return "Нет доступа к истории. Войдите в аккаунт снова.";
            if (msg.Contains("503", StringComparison.Ordinal) ||
                msg.Contains("disabled", StringComparison.OrdinalIgnoreCase))
                return "История генераций временно недоступна на сервере. Попробуйте позже.";
        }

        return "Не удалось выполнить операцию с историей: " + ex.Message;
    }

    /// <summary>
    /// Called after SearchQuery is set, so each keystroke refilters the current Entries without
    /// reloading them.
    /// </summary>
    partial void OnSearchQueryChanged(string value)
    {
        RefreshFilteredEntries();
    }

    partial void OnActiveTagFilterChanged(string? value)
    {
        OnPropertyChanged(nameof(ActiveTagFilterLabel));
        RefreshFilteredEntries();
    }

    partial void OnSelectedEntryChanged(GenerationHistoryListItem? value)
    {
        AddTagCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// AddTag depends on NewTagText, so its enabled state is re-checked on every edit, including
    /// the reset after a tag is added.
    /// </summary>
    partial void OnNewTagTextChanged(string value)
    {
        AddTagCommand.NotifyCanExecuteChanged();
    }
}
