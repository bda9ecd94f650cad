/*
 * Fetches every work-type definition from the server in one request, with no caching or filtering
 * in this class.
 */
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Infrastructure.Http;

namespace ZENVEVAN.Infrastructure.Dictionaries;

/// <summary>Типы работ из справочника сервера: GET /api/dictionaries/work-types.</summary>
public sealed class WorkTypeRepository(ApiClient api) : IWorkTypeRepository
{
    public async Task<IReadOnlyList<WorkTypeDefinition>> GetAllAsync() =>
        await api.GetAsync<List<WorkTypeDefinition>>("/api/dictionaries/work-types").ConfigureAwait(false);
}
