/*
 * Maps pending local dictionary entries onto the shared Teacher and WorkTypeDefinition shapes.
 */
using ZENVEVAN.Core.Models.Moderation;

namespace ZENVEVAN.Core.Models;

/// <summary>Преобразование локальных записей справочников в записи для списков.</summary>
public static class LocalDictionaryEntryExtensions
{
    /// <summary>
    /// Id takes the LocalId, which is negative for local entries, so a negative Id marks a local
    /// teacher; UploadStatus is dropped.
    /// </summary>
    public static Teacher ToTeacher(this LocalTeacherEntry entry) =>
        new()
        {
            Id = entry.LocalId,
            FullName = entry.FullName,
            Position = entry.Position,
            Faculty = entry.Faculty,
            University = entry.University
        };

    /// <summary>
    /// Uses the same id rule as ToTeacher; Structure is carried over unchanged.
    /// </summary>
    public static WorkTypeDefinition ToWorkType(this LocalWorkTypeEntry entry) =>
        new()
        {
            Id = entry.LocalId,
            Name = entry.Name,
            Structure = entry.Structure
        };
}
