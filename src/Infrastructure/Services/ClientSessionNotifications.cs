using Microsoft.Extensions.Logging;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Infrastructure.Http;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>
/// While the main window is open, polls the server for the user's new notifications and shows
/// each as a toast. Start is idempotent; Stop ends the loop (logout) and a later Start begins anew.
/// </summary>
public sealed class ClientSessionNotifications(ApiClient api, InAppToastService toasts, ILogger<ClientSessionNotifications> logger)
    : PollingWorker(TimeSpan.FromSeconds(10), logger)
{
    public sealed record NotificationDto(string Title, string Message, InAppToastKind Kind);

    public Task StartAsync(CancellationToken cancellationToken)
    {
        Start();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken = default)
    {
        Stop();
        return Task.CompletedTask;
    }

    protected override async Task TickAsync(CancellationToken ct)
    {
        foreach (var n in await api.GetAsync<List<NotificationDto>>("/api/notifications", ct).ConfigureAwait(false))
            toasts.Show(n.Title, n.Message, n.Kind);
    }
}
