/*
 * Loads all work type definitions as a read-only list.
 */
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>Справочник типов работ.</summary>
public interface IWorkTypeRepository
{
    Task<IReadOnlyList<WorkTypeDefinition>> GetAllAsync();
}
