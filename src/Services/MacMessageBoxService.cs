/*
 * Shows message and confirmation dialogs that are built in code on the Avalonia UI thread. The
 * void Show methods start the matching async variant and discard its task. The async variants fill
 * in a default caption and pass the call to ShowSimpleAsync or ShowYesNoAsync. Both of those move
 * themselves onto the UI thread, build a window, and wait on a TaskCompletionSource that a button
 * click or the window closing completes. The window is modal over the main window when one exists,
 * and non-modal otherwise.
 */
using ZenveVan.Mac.Views;
using ZENVEVAN.Core.Interfaces;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace ZenveVan.Mac.Services;

public sealed class MacMessageBoxService : IMessageBoxService
{
    /// <summary>
    /// Resolved again on every access, so it follows main-window swaps. It is null when there is no
    /// Application, the lifetime is not a classic desktop one, or no main window is set yet.
    /// </summary>
    private static Window? Main => (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    /// <summary>
    /// The task is discarded, so the caller returns before the dialog closes and never sees an
    /// exception from it.
    /// </summary>
    public void ShowInfo(string message, string? caption = null) => _ = ShowInfoAsync(message, caption);

    public void ShowSuccess(string message, string? caption = null) => _ = ShowSuccessAsync(message, caption);

    public void ShowWarning(string message, string? caption = null) => _ = ShowWarningAsync(message, caption);

    public void ShowError(string message, string? caption = null) => _ = ShowErrorAsync(message, caption);

    /// <summary>
    /// Returns once the user answers. On the UI thread a nested frame keeps the dialog working
    /// while this waits; any other thread is blocked until then.
    /// </summary>
    public bool ShowConfirmation(string message, string? caption = null) => UiThreadWait.Wait(ShowConfirmationAsync(message, caption));

    public Task<bool> ShowConfirmationAsync(string message, string? caption = null)
        => ShowYesNoAsync(message, caption ?? "ZenveVan");

    public Task ShowInfoAsync(string message, string? caption = null)
        => ShowSimpleAsync(message, caption ?? "ZenveVan");

    public Task ShowSuccessAsync(string message, string? caption = null)
        => ShowSimpleAsync(message, caption ?? "ZenveVan");

    public Task ShowWarningAsync(string message, string? caption = null)
        => ShowSimpleAsync(message, caption ?? "ZenveVan");

    public Task ShowErrorAsync(string message, string? caption = null)
        => ShowSimpleAsync(message, caption ?? "Ошибка");

    private static async Task ShowSimpleAsync(string message, string title)
    {
        // Callers may be on a pool thread (background update check, services after ConfigureAwait(false)).
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // Re-runs this method on the UI thread and awaits the inner task, so the outer call
            // still completes only when the dialog is dismissed.
            await Dispatcher.UIThread.InvokeAsync(() => ShowSimpleAsync(message, title));
            return;
        }

        // Two paths complete this source: the OK click and the Closed event. TrySetResult makes
        // the second completion a no-op.
        var tcs = new TaskCompletionSource();
        var window = new Window
        {
            Title = title,
            Width = 400,
            Height = 180,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = BuildOk(message, () => tcs.TrySetResult()),
        };
        // Covers a window closed from its title bar without pressing OK.
        window.Closed += (_, _) => tcs.TrySetResult();

        // With an owner, ShowDialog already waits until the window closes. With Show, control
        // returns at once, and the await on tcs below is what waits.
        if (Main is not null)
            await window.ShowDialog(Main);
        else
            window.Show();

        // ConfigureAwait(true) keeps the continuation on the UI thread that created the window.
        await tcs.Task.ConfigureAwait(true);
    }

    private static async Task<bool> ShowYesNoAsync(string message, string title)
    {
        if (!Dispatcher.UIThread.CheckAccess())
            return await Dispatcher.UIThread.InvokeAsync(() => ShowYesNoAsync(message, title));

        var tcs = new TaskCompletionSource<bool>();
        var window = new Window
        {
            Title = title,
            Width = 420,
            Height = 200,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = BuildYesNo(message, v => tcs.TrySetResult(v)),
        };
        // Closing the window any other way counts as No. After a Yes click the task already holds
        // true, so this TrySetResult(false), fired by CloseWindow, is ignored.
        window.Closed += (_, _) => tcs.TrySetResult(false);

        if (Main is not null)
            await window.ShowDialog(Main);
        else
            window.Show();

        return await tcs.Task.ConfigureAwait(true);
    }

    private static Panel BuildOk(string message, Action close)
    {
        var panel = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        var ok = new Button { Content = "OK", HorizontalAlignment = HorizontalAlignment.Right };
        ok.Click += (_, _) =>
        {
            // Completes the task before the window closes; the Closed handler that follows then
            // finds it already set.
            close();
            CloseWindow(ok);
        };
        panel.Children.Add(ok);
        return panel;
    }

    private static Panel BuildYesNo(string message, Action<bool> setResult)
    {
        var panel = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var yes = new Button { Content = "Да" };
        yes.Click += (_, _) =>
        {
            setResult(true);
            CloseWindow(yes);
        };
        var no = new Button { Content = "Нет" };
        no.Click += (_, _) =>
        {
            setResult(false);
            CloseWindow(no);
        };
        buttons.Children.Add(yes);
        buttons.Children.Add(no);
        panel.Children.Add(buttons);
        return panel;
    }

    private static void CloseWindow(Control c)
    {
        // Finds the hosting window by walking up the visual tree from the button. If the button is
        // not attached to a window, nothing closes.
        var w = c.GetVisualAncestors().OfType<Window>().FirstOrDefault();
        w?.Close();
    }
}
