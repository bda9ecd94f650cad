/*
 * Meets the app's user notification interface by forwarding every call unchanged to the same-named
 * IMessageBoxService method, so message display and confirmation results come entirely from that
 * service.
 */
using ZENVEVAN.Core.Interfaces;

namespace ZenveVan.Mac.Services;

/// <summary>Уведомления пользователя через <see cref="IMessageBoxService"/> (Avalonia).</summary>
public sealed class MacUserNotificationService : IUserNotificationService
{
    private readonly IMessageBoxService _messageBox;

    public MacUserNotificationService(IMessageBoxService messageBox)
    {
        _messageBox = messageBox;
    }

    public void ShowInfo(string message) => _messageBox.ShowInfo(message);

    public void ShowSuccess(string message) => _messageBox.ShowSuccess(message);

    public void ShowWarning(string message) => _messageBox.ShowWarning(message);

    public void ShowError(string message) => _messageBox.ShowError(message);

    /// <summary>
    /// The synchronous confirmation returns the message box service's answer directly; the async
    /// overloads below return its task as is.
    /// </summary>
    public bool ShowConfirmation(string message) => _messageBox.ShowConfirmation(message);

    public bool ShowConfirmation(string message, string caption) => _messageBox.ShowConfirmation(message, caption);

    public Task<bool> ShowConfirmationAsync(string message)
        => _messageBox.ShowConfirmationAsync(message);

    public Task<bool> ShowConfirmationAsync(string message, string caption)
        => _messageBox.ShowConfirmationAsync(message, caption);
}
