/*
 * Derives the list of orderable work-type names from the work-type repository.
 */
using ZENVEVAN.Core.Interfaces;

namespace ZENVEVAN.Infrastructure.Dictionaries;

/// <summary>Названия типов работ, которые можно заказать, — из справочника сервера.</summary>
public sealed class UniversityRequirementsService(IWorkTypeRepository workTypes) : IUniversityRequirementsService
{
    public async Task<IReadOnlyList<string>> GetAvailableTypesAsync()
    {
        var all = await workTypes.GetAllAsync().ConfigureAwait(false);
        // Names are trimmed, blanks are dropped, and duplicates that differ only in case are
        // collapsed, keeping the first spelling: " Essay" and "essay" give one "Essay".
        return all.Select(w => w.Name.Trim())
            .Where(n => n.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
