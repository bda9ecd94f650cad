using ZENVEVAN.Core.Interfaces;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>Hands toasts from any thread to the window's toast host.</summary>
public sealed class InAppToastService : IInAppToastService
{
    public event EventHandler<InAppToast>? ToastRequested;

    public void Show(string title, string message, InAppToastKind kind = InAppToastKind.Info) =>
        ToastRequested?.Invoke(this, new InAppToast(title, message, kind, TimeSpan.FromSeconds(6)));
}
