/*
 * Loads every generation history entry as one mutable list.
 */
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>Чтение истории генераций.</summary>
public interface IHistoryReadRepository
{
    Task<List<GenerationHistoryEntry>> GetAllAsync();
}
