namespace ZENVEVAN.Core.Interfaces;

/// <summary>Типы работ, доступные для генерации.</summary>
public interface IUniversityRequirementsService
{
    Task<IReadOnlyList<string>> GetAvailableTypesAsync();
}
