namespace ZENVEVAN.Core.Interfaces;

/// <summary>Уведомления пользователю из view model и сервисов.</summary>
public interface IUserNotificationService
{
    void ShowInfo(string message);

    void ShowSuccess(string message);

    void ShowWarning(string message);

    void ShowError(string message);
}
