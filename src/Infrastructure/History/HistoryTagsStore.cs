/*
 * Keeps per-entry tag lists in a JSON file. The file is loaded once into _tags and written back
 * whole on every change, and all access goes through _gate.
 */
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Infrastructure.Services;

namespace ZENVEVAN.Infrastructure.History;

/// <summary>Tags of history entries, kept on this device in history-tags.json.</summary>
public sealed class HistoryTagsStore : IHistoryTagsStore
{
    private readonly JsonFileStore<Dictionary<Guid, List<string>>> _file = new("history-tags.json");
    private readonly object _gate = new();
    private Dictionary<Guid, List<string>>? _tags;

    public IReadOnlyList<string> GetTags(Guid entryId)
    {
        // Returns a copy, so callers cannot change the cached list.
        lock (_gate)
            return Load().TryGetValue(entryId, out var tags) ? [.. tags] : [];
    }

    public void SetTags(Guid entryId, IEnumerable<string> tags)
    {
        lock (_gate)
        {
            var all = Load();
            var list = tags.ToList();
            // An empty list removes the key, so the file holds no empty entries.
            if (list.Count == 0)
                all.Remove(entryId);
            else
                all[entryId] = list;
            _file.Write(all);
        }
    }

    public IReadOnlyList<string> GetAllKnownTags()
    {
        // Distinct keeps the first spelling met and ignores case: "Exam", "exam", "Draft" gives
        // "Draft", "Exam".
        lock (_gate)
            return Load().Values.SelectMany(t => t).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// A null from Read becomes an empty dictionary.
    /// </summary>
    private Dictionary<Guid, List<string>> Load() => _tags ??= _file.Read() ?? [];
}
