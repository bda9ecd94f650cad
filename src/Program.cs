/*
 * Entry point that configures Avalonia with the App class and starts it under the classic desktop
 * lifetime.
 */
using Avalonia;
using Avalonia.Logging;

namespace ZenveVan.Mac;

internal sealed class Program
{
  [STAThread]
  public static void Main(string[] args) =>
    BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

  public static AppBuilder BuildAvaloniaApp() =>
    AppBuilder.Configure<App>()
      .UsePlatformDetect()
      .LogToTrace(LogEventLevel.Warning);
}
