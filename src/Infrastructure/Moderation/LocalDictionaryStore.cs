using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models.Moderation;
using ZENVEVAN.Infrastructure.Services;

namespace ZENVEVAN.Infrastructure.Moderation;

/// <summary>Teachers and work types the user added on this device (local-dictionary.json); local ids are negative.</summary>
public sealed class LocalDictionaryStore : ILocalDictionaryStore
{
    /// <summary>
    /// The file's content. Both lists share one id space.
    /// </summary>
    public sealed class Data
    {
        public List<LocalTeacherEntry> Teachers { get; set; } = [];
        public List<LocalWorkTypeEntry> WorkTypes { get; set; } = [];
    }

    /// <summary>
    /// A missing file reads as empty lists (see LoadAsync).
    /// </summary>
    private readonly JsonFileStore<Data> _file = new("local-dictionary.json");
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<IReadOnlyList<LocalTeacherEntry>> GetLocalTeachersAsync() => (await LoadAsync().ConfigureAwait(false)).Teachers;

    public async Task<IReadOnlyList<LocalWorkTypeEntry>> GetLocalWorkTypesAsync() => (await LoadAsync().ConfigureAwait(false)).WorkTypes;

    /// <summary>
    /// The id is written into the caller's entry, so the caller sees the assigned LocalId when this
    /// returns.
    /// </summary>
    public Task<LocalTeacherEntry> AddLocalTeacherAsync(LocalTeacherEntry entry) =>
        ChangeAsync(d =>
        {
            entry.LocalId = NextId(d);
            d.Teachers.Add(entry);
            return entry;
        });

    public Task UpdateLocalTeacherAsync(LocalTeacherEntry entry) =>
        ChangeAsync(d => Replace(d.Teachers, entry, e => e.LocalId == entry.LocalId));

    public Task RemoveLocalTeacherAsync(int localId) =>
        ChangeAsync(d => d.Teachers.RemoveAll(e => e.LocalId == localId));

    public Task<LocalWorkTypeEntry> AddLocalWorkTypeAsync(LocalWorkTypeEntry entry) =>
        ChangeAsync(d =>
        {
            entry.LocalId = NextId(d);
            d.WorkTypes.Add(entry);
            return entry;
        });

    public Task UpdateLocalWorkTypeAsync(LocalWorkTypeEntry entry) =>
        ChangeAsync(d => Replace(d.WorkTypes, entry, e => e.LocalId == entry.LocalId));

    public Task RemoveLocalWorkTypeAsync(int localId) =>
        ChangeAsync(d => d.WorkTypes.RemoveAll(e => e.LocalId == localId));

    private async Task<Data> LoadAsync() => await _file.ReadAsync().ConfigureAwait(false) ?? new Data();

    /// <summary>
    /// Reads, changes and writes the whole file under the gate, so two concurrent adds cannot lose
    /// each other or get the same id. If change throws, nothing is written.
    /// </summary>
    private async Task<T> ChangeAsync<T>(Func<Data, T> change)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var data = await LoadAsync().ConfigureAwait(false);
            var result = change(data);
            await _file.WriteAsync(data).ConfigureAwait(false);
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// One below the smallest id in either list, and never above -1. With teachers -1 and -3 and
    /// work type -2, the next id is -4. With both lists empty it is -1.
    /// </summary>
    private static int NextId(Data d) =>
        Math.Min(0, d.Teachers.Select(t => t.LocalId).Concat(d.WorkTypes.Select(w => w.LocalId)).DefaultIfEmpty(0).Min()) - 1;

    /// <summary>
    /// With no match the list is left unchanged and false comes back, but ChangeAsync still
    /// rewrites the file.
    /// </summary>
    private static bool Replace<T>(List<T> list, T entry, Predicate<T> match)
    {
        var index = list.FindIndex(match);
        if (index >= 0)
            list[index] = entry;
        return index >= 0;
    }
}
