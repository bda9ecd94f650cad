namespace ZENVEVAN.Core.Helpers;

/// <summary>
/// Выполняет действие один раз после паузы заданной длины. Каждый вызов Schedule перезапускает паузу
/// и отменяет ожидающий запуск; действие выполняется в SynchronizationContext, захваченном в Schedule.
/// </summary>
public sealed class DebouncedInvoker
{
    private readonly TimeSpan _delay;
    private readonly Func<CancellationToken, Task> _action;
    private readonly object _gate = new();
    private CancellationTokenSource? _pending;

    public DebouncedInvoker(TimeSpan delay, Func<CancellationToken, Task> action)
    {
        ArgumentNullException.ThrowIfNull(action);
        _delay = delay;
        _action = action;
    }

    public void Schedule()
    {
        var source = CancellationTokenSourceSwap.Replace(ref _pending, _gate);
        CancellationToken token;
        try
        {
            token = source.Token;
        }
        catch (ObjectDisposedException)
        {
            // Параллельный Schedule уже заменил этот запуск.
            return;
        }

        // Метод начинается синхронно в потоке вызывающего, поэтому его await-ы возвращаются
        // в SynchronizationContext, захваченный здесь (поток UI).
        _ = RunAsync(source, token);
    }

    public void CancelPending() => CancellationTokenSourceSwap.CancelAndDispose(ref _pending, _gate);

    private async Task RunAsync(CancellationTokenSource source, CancellationToken token)
    {
        try
        {
            await Task.Delay(_delay, token);
            if (token.IsCancellationRequested)
                return;
            await _action(token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Запуск отменён новым Schedule или CancelPending.
        }
        finally
        {
            CancellationTokenSourceSwap.Release(ref _pending, _gate, source);
        }
    }
}
