/*
 * Shows modal messages at four severity levels, each with an optional caption. It also asks for a
 * yes/no confirmation, either blocking or awaitable, and returns a bool.
 */
namespace ZENVEVAN.Core.Interfaces;

/// <summary>Модальные окна сообщений и подтверждений.</summary>
public interface IMessageBoxService
{
    void ShowInfo(string message, string? caption = null);

    void ShowSuccess(string message, string? caption = null);

    void ShowWarning(string message, string? caption = null);

    void ShowError(string message, string? caption = null);

    bool ShowConfirmation(string message, string? caption = null);

    Task<bool> ShowConfirmationAsync(string message, string? caption = null);
}
