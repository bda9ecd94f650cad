using Avalonia.Threading;

namespace ZenveVan.Mac.Services;

/// <summary>
/// Waits for a dialog's task from a synchronous caller. On the UI thread, which the dialog itself
/// needs, a nested dispatcher frame keeps that thread working until the task ends instead of
/// blocking it.
/// </summary>
internal static class UiThreadWait
{
    public static T Wait<T>(Task<T> task)
    {
        if (Dispatcher.UIThread.CheckAccess() && !task.IsCompleted)
        {
            var frame = new DispatcherFrame();
            task.ContinueWith(_ => Dispatcher.UIThread.Post(() => frame.Continue = false), TaskScheduler.Default);
            Dispatcher.UIThread.PushFrame(frame);
        }

        return task.GetAwaiter().GetResult();
    }
}
