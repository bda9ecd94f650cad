/*
 * Keeps one object of type T as an indented, web-style JSON file, and one single-slot semaphore
 * makes calls on the same instance run one at a time. Writing null deletes the file instead of
 * storing JSON null.
 */
using System.Text.Json;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>Reads and writes one JSON file under <see cref="AppDataPaths"/>; a missing or broken file reads as null.</summary>
public sealed class JsonFileStore<T>(string fileName) where T : class
{
    /// <summary>
    /// Web defaults mean camelCase property names when writing and case-insensitive matching when
    /// reading.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly SemaphoreSlim _gate = new(1, 1);

    public string Path => AppDataPaths.File(fileName);

    public async Task<T?> ReadAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return System.IO.File.Exists(Path)
                ? JsonSerializer.Deserialize<T>(await System.IO.File.ReadAllTextAsync(Path).ConfigureAwait(false), Options)
                : null;
        }
        catch (JsonException)
        {
            // Only parse errors become null, including an empty file; IO errors such as a locked
            // or unreadable file still propagate to the caller.
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    public T? Read()
    {
        _gate.Wait();
        try
        {
            return System.IO.File.Exists(Path)
                ? JsonSerializer.Deserialize<T>(System.IO.File.ReadAllText(Path), Options)
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Writes through a temp file, so a crash never leaves half a file.</summary>
    public async Task WriteAsync(T? value)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (value is null)
            {
                System.IO.File.Delete(Path);
                return;
            }
            // The temp file is written in full before Move replaces the target, so a reader sees
            // either the old file or the new one.
            var tmp = Path + ".tmp";
            await System.IO.File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(value, Options)).ConfigureAwait(false);
            System.IO.File.Move(tmp, Path, overwrite: true);
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Write(T? value) => WriteAsync(value).GetAwaiter().GetResult();
}
