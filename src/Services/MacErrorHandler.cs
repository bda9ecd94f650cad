/*
 * Logs an exception with its context and shows the user its message, prefixed by the context when
 * given. Example: context "покупка баллов" with message "Timeout" shows "покупка баллов: Timeout".
 */
using ZENVEVAN.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace ZenveVan.Mac.Services;

public sealed class MacErrorHandler : IErrorHandler
{
    private readonly IUserNotificationService _notifications;
    private readonly ILogger<MacErrorHandler> _logger;

    public MacErrorHandler(IUserNotificationService notifications, ILogger<MacErrorHandler> logger)
    {
        _notifications = notifications;
        _logger = logger;
    }

    public void Handle(Exception exception, string? context = null)
    {
        _logger.LogError(exception, "Ошибка: {Context}", context);
        _notifications.ShowError(string.IsNullOrEmpty(context)
            ? exception.Message
            : $"{context}: {exception.Message}");
    }

    /// <summary>
    /// Runs synchronously and returns an already completed task.
    /// </summary>
    public Task HandleAsync(Exception exception, string? context = null, CancellationToken cancellationToken = default)
    {
        Handle(exception, context);
        return Task.CompletedTask;
    }
}
