using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Infrastructure.Http;

namespace ZENVEVAN.Infrastructure.History;

/// <summary>
/// The user's generation history on the server. A failed call throws HttpRequestException whose
/// message starts with the status code, which HistoryViewModel maps to its texts.
/// </summary>
public sealed class HistoryRepository(ApiClient api) : IHistoryReadRepository, IHistoryWriteRepository
{
    public Task<List<GenerationHistoryEntry>> GetAllAsync() =>
        api.GetAsync<List<GenerationHistoryEntry>>("/api/history");

    public Task DeleteAsync(Guid id) => api.DeleteAsync($"/api/history/{id}");
}
