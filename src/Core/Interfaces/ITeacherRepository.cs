using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>Справочник преподавателей.</summary>
public interface ITeacherRepository
{
    /// <summary>Преподаватели вуза или все, если вуз не указан.</summary>
    Task<IReadOnlyList<Teacher>> GetAllAsync(string? university = null);
}
