/*
 * Wraps a history entry for a bindable list. The entry is fixed at creation. Replacing the tags
 * notifies bindings of both the list and its text form. Download availability is computed on each
 * read from the entry text and a retention period normalized once.
 */
using System.ComponentModel;
using ZENVEVAN.Core.Utilities;

namespace ZENVEVAN.Core.Models;

/// <summary>Строка списка истории: запись, её локальные метки и доступность скачивания.</summary>
public sealed class GenerationHistoryListItem : INotifyPropertyChanged
{
    private readonly int _retentionDays;
    private List<string> _tags = [];

    private GenerationHistoryListItem(GenerationHistoryEntry entry, int retentionDays)
    {
        Entry = entry;
        // Normalized once here, so CanDownload always uses the adjusted day count.
        _retentionDays = GenerationHistoryRetention.NormalizeDays(retentionDays);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public static GenerationHistoryListItem FromEntry(GenerationHistoryEntry entry, int retentionDays)
    {
        ArgumentNullException.ThrowIfNull(entry);
        return new GenerationHistoryListItem(entry, retentionDays);
    }

    public GenerationHistoryEntry Entry { get; }

    public List<string> Tags
    {
        get => _tags;
        set
        {
            // Assigning the same list instance raises no events, and changing the list in place
            // raises none either; bindings update only when a new list is assigned.
            if (ReferenceEquals(_tags, value))
                return;
            // Null becomes an empty list, so TagsText never joins over null.
            _tags = value ?? [];
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Tags)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TagsText)));
        }
    }

    /// <summary>
    /// For example, tags ["exam", "math"] give "#exam #math", and no tags give an empty string.
    /// </summary>
    public string TagsText => string.Join(" ", _tags.Select(t => "#" + t));

    public string StudentName => Entry.StudentName;

    /// <summary>Ложно, если срок хранения истёк или текст генерации недоступен.</summary>
    public bool CanDownload
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Entry.GeneratedText))
                return false;
            // The clock is matched to the timestamp's Kind; Unspecified is treated like Local.
            var now = Entry.Timestamp.Kind == DateTimeKind.Utc ? DateTime.UtcNow : DateTime.Now;
            // For example, an entry stamped at 10:00 on day 1 with 7 retention days can be
            // downloaded until 10:00 on day 8, exclusive.
            return now < Entry.Timestamp.AddDays(_retentionDays);
        }
    }
}
