/*
 * Base for background pollers. Start launches a fire-and-forget loop tied to a fresh
 * CancellationTokenSource, and Stop cancels and drops it so a later Start builds a new one. Each
 * cycle ticks first and then waits, so the gap between ticks is the interval plus the tick's own
 * time.
 */
using Microsoft.Extensions.Logging;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>Runs <see cref="TickAsync"/> now and then every interval until stopped; a failed tick is logged and retried later.</summary>
public abstract class PollingWorker(TimeSpan interval, ILogger logger)
{
    private readonly object _gate = new();
    private CancellationTokenSource? _cts;

    /// <summary>Starts the loop; does nothing while it already runs.</summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_cts is not null)
                return;
            _cts = new CancellationTokenSource();
            _ = RunAsync(_cts.Token);
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
        }
    }

    protected abstract Task TickAsync(CancellationToken ct);

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await TickAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // The loop ends here only when Stop caused the cancellation; other cancellations,
                // such as an HTTP timeout, fall to the next catch as failed ticks.
                return;
            }
            catch (Exception ex)
            {
                // Failures are logged only at debug level, and the loop keeps going.
                logger.LogDebug(ex, "{Worker} tick failed", GetType().Name);
            }
            try
            {
                await Task.Delay(interval, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }
}
