/*
 * Holds one history entry as flat strings that default to empty, so readers need no null checks on
 * them. Only GeneratedText is nullable.
 */
namespace ZENVEVAN.Core.Models;

/// <summary>Запись истории генераций, хранимая на сервере.</summary>
public sealed class GenerationHistoryEntry
{
    public Guid Id { get; set; }

    /// <summary>
    /// Its Kind matters: GenerationHistoryListItem compares it with UtcNow when it is Utc and with
    /// Now otherwise.
    /// </summary>
    public DateTime Timestamp { get; set; }

    public string Theme { get; set; } = string.Empty;

    public string WorkType { get; set; } = string.Empty;

    public string Discipline { get; set; } = string.Empty;

    public string StudentName { get; set; } = string.Empty;

    public string StudentGroup { get; set; } = string.Empty;

    public string StudentDirection { get; set; } = string.Empty;

    public string TeacherName { get; set; } = string.Empty;

    public string TeacherPosition { get; set; } = string.Empty;

    public string UniversityName { get; set; } = string.Empty;

    public string FacultyName { get; set; } = string.Empty;

    public string City { get; set; } = string.Empty;

    /// <summary>Текст работы; null, если сервер его больше не хранит.</summary>
    public string? GeneratedText { get; set; }
}
