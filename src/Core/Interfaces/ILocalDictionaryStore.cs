using ZENVEVAN.Core.Models.Moderation;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>Локальные записи справочников, ожидающие модерации; LocalId отрицательный.</summary>
public interface ILocalDictionaryStore
{
    Task<IReadOnlyList<LocalTeacherEntry>> GetLocalTeachersAsync();

    Task<IReadOnlyList<LocalWorkTypeEntry>> GetLocalWorkTypesAsync();

    /// <summary>Возвращает сохранённую запись с присвоенным LocalId.</summary>
    Task<LocalTeacherEntry> AddLocalTeacherAsync(LocalTeacherEntry entry);

    Task UpdateLocalTeacherAsync(LocalTeacherEntry entry);

    Task RemoveLocalTeacherAsync(int localId);

    /// <summary>Возвращает сохранённую запись с присвоенным LocalId.</summary>
    Task<LocalWorkTypeEntry> AddLocalWorkTypeAsync(LocalWorkTypeEntry entry);

    Task UpdateLocalWorkTypeAsync(LocalWorkTypeEntry entry);

    Task RemoveLocalWorkTypeAsync(int localId);
}
