/*
 * Holds a teacher added on this device; its text fields default to empty.
 */
namespace ZENVEVAN.Core.Models.Moderation;

/// <summary>Преподаватель, добавленный пользователем и ожидающий модерации. LocalId отрицателен.</summary>
public sealed class LocalTeacherEntry
{
    public int LocalId { get; set; }

    public string FullName { get; set; } = string.Empty;

    public string Position { get; set; } = string.Empty;

    public string Faculty { get; set; } = string.Empty;

    public string University { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to Pending, the enum's zero value, so a new entry counts as not yet sent.
    /// </summary>
    public LocalUploadStatus UploadStatus { get; set; }
}
