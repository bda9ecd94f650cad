/*
 * OpenUrl accepts only absolute http or https URIs and passes on the normalised AbsoluteUri. Both
 * file methods resolve a full path and require the file to exist. All three end in Open, which
 * wraps start-up failures in InvalidOperationException naming the opener program.
 */
using System.Diagnostics;
using ZENVEVAN.Core.Interfaces;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>
/// Открывает ссылки http(s) и существующие файлы системной программой: xdg-open в Linux,
/// open в macOS, shell-execute в Windows. При ошибке бросает исключение.
/// </summary>
public sealed class SafeLauncherService : ISafeLauncherService
{
    public void OpenUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new ArgumentException($"Ссылка не открыта: разрешены только адреса http и https ({url}).", nameof(url));
        Open(uri.AbsoluteUri, "ссылку");
    }

    public void OpenLocalFile(string path) => OpenFile(path);

    public void OpenUserFile(string path) => OpenFile(path);

    private static void OpenFile(string path)
    {
        var full = Path.GetFullPath(path);
        if (!File.Exists(full))
            throw new FileNotFoundException("Файл не найден.", full);
        Open(full, "файл");
    }

    private static void Open(string target, string what)
    {
        var start = OperatingSystem.IsWindows()
            ? new ProcessStartInfo(target) { UseShellExecute = true }
            : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open") { UseShellExecute = false };
        // ArgumentList passes the target as one argument, so spaces in a path need no quoting.
        if (!OperatingSystem.IsWindows())
            start.ArgumentList.Add(target);
        try
        {
            // Disposing frees only the process handle; the launched program is not waited for.
            using var process = Process.Start(start);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            throw new InvalidOperationException($"Не удалось открыть {what}: в системе не найдена программа для открытия ({start.FileName}).", ex);
        }
    }
}
