using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZENVEVAN.Infrastructure.Http;

/// <summary>
/// JSON calls to the API server through the named HttpClient "ApiClient". A non-success answer
/// becomes an HttpRequestException whose message starts with the status code and carries the
/// server's "message" text, so callers can show it or map the code.
/// </summary>
public sealed class ApiClient(IHttpClientFactory factory)
{
    public const string Name = "ApiClient";

    /// <summary>camelCase JSON with enums as their names.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public HttpClient Http => factory.CreateClient(Name);

    public async Task<T> GetAsync<T>(string path, CancellationToken ct = default)
    {
        using var response = await Http.GetAsync(path, ct).ConfigureAwait(false);
        return await ReadAsync<T>(response, ct).ConfigureAwait(false);
    }

    public async Task<T> PostAsync<T>(string path, object? body, CancellationToken ct = default)
    {
        using var response = await Http.PostAsJsonAsync(path, body, Json, ct).ConfigureAwait(false);
        return await ReadAsync<T>(response, ct).ConfigureAwait(false);
    }

    public async Task PostAsync(string path, object? body, CancellationToken ct = default)
    {
        using var response = await Http.PostAsJsonAsync(path, body, Json, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
    }

    public async Task<T> PutAsync<T>(string path, object? body, CancellationToken ct = default)
    {
        using var response = await Http.PutAsJsonAsync(path, body, Json, ct).ConfigureAwait(false);
        return await ReadAsync<T>(response, ct).ConfigureAwait(false);
    }

    public async Task DeleteAsync(string path, CancellationToken ct = default)
    {
        using var response = await Http.DeleteAsync(path, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
        return (await response.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false))!;
    }

    public static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct = default)
    {
        if (response.IsSuccessStatusCode)
            return;
        var message = await ReadMessageAsync(response, ct).ConfigureAwait(false);
        throw new HttpRequestException(
            $"{(int)response.StatusCode} {response.ReasonPhrase}: {message}".TrimEnd(' ', ':'),
            null,
            response.StatusCode);
    }

    /// <summary>The server's "message" field, or an empty string.</summary>
    public static async Task<string> ReadMessageAsync(HttpResponseMessage response, CancellationToken ct = default)
    {
        try
        {
            var body = await response.Content.ReadFromJsonAsync<JsonElement>(Json, ct).ConfigureAwait(false);
            return body.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "";
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return "";
        }
    }

    /// <summary>The server's own text for a failed call, without the status prefix.</summary>
    public static string UserMessage(HttpRequestException ex) =>
        ex.Message.Contains(": ") ? ex.Message[(ex.Message.IndexOf(": ", StringComparison.Ordinal) + 2)..] : ex.Message;
}
