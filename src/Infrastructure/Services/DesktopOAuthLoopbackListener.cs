using System.Net;
using System.Text;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>
/// Listens on http://{host}:{port}{callbackPath} for the browser's redirect (sign-in or payment)
/// and returns its query parameters. The page shown in the browser says the user may go back.
/// </summary>
public sealed class DesktopOAuthLoopbackListener(int port, string callbackPath, string? responseHtml = null, string host = "localhost")
    : IAsyncDisposable
{
    private readonly HttpListener _listener = new();

    public string RedirectUri => $"http://{host}:{port}{callbackPath}";

    public void StartListening()
    {
        _listener.Prefixes.Add($"http://{host}:{port}{callbackPath.TrimEnd('/')}/");
        _listener.Start();
    }

    /// <summary>Throws TimeoutException when no redirect arrives in time.</summary>
    public async Task<IReadOnlyDictionary<string, string>> WaitForCallbackAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        var context = await _listener.GetContextAsync().WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
        var query = context.Request.QueryString;
        var result = query.AllKeys.Where(k => k is not null).ToDictionary(k => k!, k => query[k] ?? "");
        var html = responseHtml ??
                   "<html><body><h3>ZenveVan</h3><p>Готово. Можно вернуться в приложение.</p></body></html>";
        var bytes = Encoding.UTF8.GetBytes(html);
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
        context.Response.Close();
        return result;
    }

    public ValueTask DisposeAsync()
    {
        if (_listener.IsListening)
            _listener.Stop();
        _listener.Close();
        return ValueTask.CompletedTask;
    }
}
