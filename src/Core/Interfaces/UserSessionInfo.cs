/*
 * Describes one account session for a list; the display name is computed and the other fields are
 * plain settable values.
 */
namespace ZENVEVAN.Core.Interfaces;

/// <summary>Сессия аккаунта на одном устройстве.</summary>
public sealed class UserSessionInfo
{
    public Guid Id { get; set; }

    public string? DeviceName { get; set; }

    /// <summary>
    /// Falls back to the fixed label when DeviceName is null, empty or only whitespace; for
    /// example, "  " shows the label.
    /// </summary>
    public string DisplayDeviceName =>
        string.IsNullOrWhiteSpace(DeviceName) ? "Неизвестное устройство" : DeviceName;

    public string? IpAddress { get; set; }

    public DateTime LastSeenAt { get; set; }

    public bool IsCurrent { get; set; }
}
