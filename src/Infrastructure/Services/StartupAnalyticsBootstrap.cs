using ZENVEVAN.Core.Interfaces;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>Events sent once per program start: the start itself, and the first start on this device.</summary>
public static class StartupAnalyticsBootstrap
{
    public static async Task TrackStartupEventsAsync(IProductAnalyticsTracker tracker, string client)
    {
        var properties = new Dictionary<string, string>
        {
            ["client"] = client,
            ["os"] = Environment.OSVersion.Platform.ToString(),
            ["version"] = typeof(StartupAnalyticsBootstrap).Assembly.GetName().Version?.ToString(3) ?? ""
        };
        await tracker.TrackOnceAsync("Analytics:HasLaunched", "first_launch", properties).ConfigureAwait(false);
        await tracker.TrackAsync("app_start", properties).ConfigureAwait(false);
    }
}
