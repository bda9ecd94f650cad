namespace ZENVEVAN.Core.Interfaces;

/// <summary>Источник всплывающих уведомлений; событие может приходить с любого потока.</summary>
public interface IInAppToastService
{
    event EventHandler<InAppToast>? ToastRequested;
}
