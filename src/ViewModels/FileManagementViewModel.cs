/*
 * Keeps the list of document paths the user has picked, enforces a file-count limit, a total-size
 * limit and an allowed-extension list while adding, and publishes counts, size totals and a usage
 * percentage for binding. Paths come in through the open-file dialog or AddFilesFromPaths, are
 * checked one by one, and land in Files. Every change to Files re-reads all file sizes from disk
 * and raises change notifications for the computed properties that depend on them.
 * ExtractTextsAsync later hands each stored path to the file parser and collects the non-blank
 * texts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using Microsoft.Extensions.Logging;

namespace ZenveVan.Mac.ViewModels
{
    public partial class FileManagementViewModel : ViewModelBase
    {
        private readonly IDialogService _dialogs;
        private readonly IFileParser _fileParser;
        private readonly FileLimits _limits;
        private readonly ILogger<FileManagementViewModel> _logger;
        private readonly IUserNotificationService _notifications;
        private readonly ISafeLauncherService _safeLauncher;
        private long _totalFileSize;

        public ObservableCollection<string> Files { get; } = new();

        /// <summary>
        /// The CommunityToolkit generator turns this field into an observable SelectedFile
        /// property.
        /// </summary>
        [ObservableProperty]
        private string _selectedFile;

        public FileManagementViewModel(
            IDialogService dialogs,
            IFileParser fileParser,
            FileLimits limits,
            IUserNotificationService notifications,
            ISafeLauncherService safeLauncher,
            ILogger<FileManagementViewModel> logger)
        {
            _dialogs = dialogs;
            _fileParser = fileParser;
            _limits = limits;
            _notifications = notifications;
            _safeLauncher = safeLauncher;
            _logger = logger;
            // The count, limit and size properties below are computed, so each collection change
            // (add, remove or clear) has to raise their notifications here, or bound views would
            // keep showing stale values.
            Files.CollectionChanged += (_, __) =>
            {
                RecalculateTotalSize();
                FilesChanged?.Invoke(this, EventArgs.Empty);
                OnPropertyChanged(nameof(FileCount));
                OnPropertyChanged(nameof(HasFiles));
                OnPropertyChanged(nameof(IsFileLimitExceeded));
                OnPropertyChanged(nameof(IsSizeLimitExceeded));
                OnPropertyChanged(nameof(SizeLimitStatus));
                OnPropertyChanged(nameof(SizeLimitPercent));
                OnPropertyChanged(nameof(IsNearSizeLimit));
            };
        }

        public event EventHandler FilesChanged;
        public int FileCount => Files.Count;
        public bool HasFiles => Files.Count > 0;
        /// <summary>
        /// Uses &gt;= so a list holding exactly MaxFiles paths already counts as full, matching the
        /// stop check in AddFilesFromPaths.
        /// </summary>
        public bool IsFileLimitExceeded => Files.Count >= _limits.MaxFiles;
        public bool IsSizeLimitExceeded => TotalFileSize > _limits.MaxTotalSizeBytes;

        public long TotalFileSize
        {
            get => _totalFileSize;
            private set => SetProperty(ref _totalFileSize, value);
        }

        public string SizeLimitStatus
        {
            get
            {
                // For example, a limit of 52428800 bytes shows as 50 MB, and a total of 12.34 MB
                // formats as "12.3" because of the "0.#" pattern.
                double mbLimit = _limits.MaxTotalSizeBytes / 1024.0 / 1024.0;
                double mbCurrent = TotalFileSize / 1024.0 / 1024.0;
                return $"{mbCurrent:0.#} MB / {mbLimit:0.#} MB";
            }
        }

        public double SizeLimitPercent
        {
            get
            {
                // A zero or negative limit would mean dividing by zero, so 0 is reported;
                // otherwise the value is capped at 100 even when the total exceeds the limit.
                if (_limits.MaxTotalSizeBytes <= 0)
                    return 0;
                return Math.Min(100, TotalFileSize * 100.0 / _limits.MaxTotalSizeBytes);
            }
        }

        public bool IsNearSizeLimit => SizeLimitPercent >= 85;

        [RelayCommand]
        private async Task AddFilesAsync()
        {
            // ConfigureAwait(true) resumes on the captured context, so the bound Files collection
            // is changed there rather than on a pool thread.
            string[] selected = await _dialogs.OpenFileDialogAsync(
                    "Документы|*.docx;*.doc;*.pdf;*.txt;*.md;*.rtf|Все файлы|*.*",
                    allowMultiple: true)
                .ConfigureAwait(true);

            if (selected == null)
                return;

            AddFilesFromPaths(selected);
        }

        /// <summary>
        /// Checks run in order: the count limit and the size limit stop the whole loop, while a
        /// missing path, a duplicate or a disallowed extension skips only that path. With MaxFiles
        /// 3, two stored files and three new paths, the first is added and the second triggers the
        /// warning and ends the loop.
        /// </summary>
        public void AddFilesFromPaths(IEnumerable<string> paths)
        {
            foreach (string path in paths)
            {
                if (Files.Count >= _limits.MaxFiles)
                {
                    _notifications.ShowWarning($"Достигнут лимит файлов ({_limits.MaxFiles}).");
                    break;
                }

                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    _notifications.ShowWarning($"Файл не найден: {path}");
                    continue;
                }

                // Duplicates are found by exact, case-sensitive string equality of the path.
                if (Files.Contains(path))
                {
                    _notifications.ShowWarning($"Файл уже добавлен: {Path.GetFileName(path)}");
                    continue;
                }

                string extension = Path.GetExtension(path);
                // An empty AllowedExtensions array allows every type. Path.GetExtension includes
                // the leading dot, and a file with no extension yields an empty string.
                if (_limits.AllowedExtensions.Length > 0 && !_limits.AllowedExtensions.Any(x => x.Equals(extension, StringComparison.OrdinalIgnoreCase)))
                {
                    _notifications.ShowWarning($"Недопустимый тип файла: {extension}");
                    continue;
                }

                var size = GetFileSizeSafe(path);
                // The limit itself is allowed: with a 10 MB limit and 8 MB stored, a 2 MB file is
                // added but a 3 MB file (11 MB) stops the loop.
                if (TotalFileSize + size > _limits.MaxTotalSizeBytes)
                {
                    _notifications.ShowError($"Превышен лимит размера ({_limits.MaxTotalSizeBytes / (1024 * 1024)} MB).");
                    break;
                }

                Files.Add(path);
            }

            // Each Add already recalculates through the collection handler; this call also
            // refreshes the total when nothing was added.
            RecalculateTotalSize();
        }

        [RelayCommand]
        private void RemoveSelected(string path)
        {
            if (path != null && Files.Contains(path))
            {
                Files.Remove(path);
                // When the removed path was selected, selection moves to the first remaining path,
                // or to null if the list is now empty.
                if (SelectedFile == path)
                    SelectedFile = Files.FirstOrDefault();
            }
        }

        [RelayCommand]
        private void RemoveSelectedFile()
        {
            if (!string.IsNullOrWhiteSpace(SelectedFile))
                RemoveSelected(SelectedFile);
        }

        [RelayCommand]
        private void Clear()
        {
            Files.Clear();
            SelectedFile = null;
        }

        [RelayCommand]
        private void OpenFile(string path)
        {
            // A missing file is ignored silently here, unlike in AddFilesFromPaths, which warns.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return;

            try
            {
                _safeLauncher.OpenUserFile(path);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to open file {Path}", path);
                _notifications.ShowError("Не удалось открыть файл: " + ex.Message);
            }
        }

        [RelayCommand]
        private void OpenSelectedFile()
        {
            OpenFile(SelectedFile);
        }

        public async Task<IReadOnlyList<string>> ExtractTextsAsync(CancellationToken cancellationToken)
        {
            var extracted = new List<string>();

            // One file failing to parse only produces a warning and does not stop the others; a
            // cancellation stops them all and reaches the caller. Empty or whitespace-only results
            // are left out, so the returned list can be shorter than the file list.
            foreach (string path in Files)
            {
                try
                {
                    string content = await _fileParser.ParseFileAsync(path, cancellationToken);
                    if (!string.IsNullOrWhiteSpace(content))
                        extracted.Add(content);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Parse failed for {Path}", path);
                    _notifications.ShowWarning($"Не удалось прочитать {Path.GetFileName(path)}: {ex.Message}");
                }
            }

            return extracted;
        }

        private void RecalculateTotalSize()
        {
            // Sizes are re-read from disk each time, so the total reflects current file sizes
            // rather than those seen when the files were added.
            TotalFileSize = Files.Sum(GetFileSizeSafe);
        }

        private static long GetFileSizeSafe(string filePath)
        {
            try
            {
                // Any failure, such as a deleted or unreadable file, counts as zero bytes rather
                // than throwing.
                return new FileInfo(filePath).Length;
            }
            catch
            {
                return 0;
            }
        }
    }
}
