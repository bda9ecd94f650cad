/*
 * Holds settings in one in-memory dictionary under a lock. Entries read from the file stay
 * JsonElements until Get converts them, while Set stores raw objects that SaveAsync turns into
 * JsonElements. SaveAsync awaits the load first, so an early save cannot drop keys stored in the
 * file.
 */
using System.Text.Json;
using ZENVEVAN.Core.Interfaces;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>
/// Key/value settings in settings.json. LoadAsync reads the file once (later calls reuse that
/// load), values set before the load finishes win over the file, and saves are serialised.
/// </summary>
public sealed class JsonSettingsPersistence : ISettingsPersistence
{
    private readonly JsonFileStore<Dictionary<string, JsonElement>> _file = new("settings.json");
    private readonly Dictionary<string, object?> _values = new();
    private readonly object _gate = new();
    private readonly SemaphoreSlim _save = new(1, 1);
    /// <summary>
    /// The single shared load task; null means no load has started yet.
    /// </summary>
    private Task? _load;

    public Task LoadAsync()
    {
        lock (_gate)
            return _load ??= LoadCoreAsync();
    }

    private async Task LoadCoreAsync()
    {
        var stored = await _file.ReadAsync().ConfigureAwait(false);
        lock (_gate)
        {
            // TryAdd keeps values Set before the file was read: Set("Theme", "Dark") followed by a
            // file holding Theme=Light leaves Dark.
            foreach (var (key, value) in stored ?? [])
                _values.TryAdd(key, value);
        }
    }

    public T? Get<T>(string key, T? defaultValue = default)
    {
        lock (_gate)
        {
            if (!_values.TryGetValue(key, out var value) || value is null)
                return defaultValue;
            // A value Set this session comes back as-is when the type matches; any other non-JSON
            // value gives the default, so Set<int>("x", 5) then Get<long>("x") returns 0.
            if (value is T typed)
                return typed;
            if (value is JsonElement json)
            {
                try
                {
                    return json.Deserialize<T>() ?? defaultValue;
                }
                catch (JsonException)
                {
                    return defaultValue;
                }
            }
            return defaultValue;
        }
    }

    public void Set<T>(string key, T value)
    {
        lock (_gate)
            _values[key] = value;
    }

    public async Task SaveAsync()
    {
        await LoadAsync().ConfigureAwait(false);
        await _save.WaitAsync().ConfigureAwait(false);
        try
        {
            Dictionary<string, JsonElement> snapshot;
            lock (_gate)
                snapshot = _values.ToDictionary(p => p.Key, p => JsonSerializer.SerializeToElement(p.Value));
            await _file.WriteAsync(snapshot).ConfigureAwait(false);
        }
        finally
        {
            _save.Release();
        }
    }

    public async Task ResetToDefaults()
    {
        lock (_gate)
        {
            _values.Clear();
            // Marking the load as done stops a later LoadAsync from re-reading the file and
            // refilling the cleared values.
            _load = Task.CompletedTask;
        }
        await _file.WriteAsync(null).ConfigureAwait(false);
    }
}
