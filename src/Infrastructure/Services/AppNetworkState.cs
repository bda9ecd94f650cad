using ZENVEVAN.Core.Interfaces;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>Counts running requests; BusyChanged fires when the count leaves or reaches zero.</summary>
public sealed class AppNetworkState : IAppNetworkState
{
    private int _count;

    public bool IsBusy => Volatile.Read(ref _count) > 0;

    public event EventHandler<bool>? BusyChanged;

    /// <summary>
    /// Only the step from zero to one raises true, so nested or parallel requests fire once.
    /// </summary>
    public IDisposable BeginBusy()
    {
        if (Interlocked.Increment(ref _count) == 1)
            BusyChanged?.Invoke(this, true);
        return new Scope(this);
    }

    private sealed class Scope(AppNetworkState owner) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // A second Dispose of the same scope does nothing, so the count cannot drop below the
            // number of open scopes.
            if (Interlocked.Exchange(ref _disposed, 1) == 0 && Interlocked.Decrement(ref owner._count) == 0)
                owner.BusyChanged?.Invoke(owner, false);
        }
    }
}
