/*
 * Maps knowledge-base calls onto REST paths under one base through ApiClient, turning list results
 * into read-only lists. QueryAsync unwraps the assistant task result into a KnowledgeQueryResponse
 * and signals a balance refresh when ballots were charged.
 */
using ZENVEVAN.Core.DTO.Assistant;
using ZENVEVAN.Core.DTO.Knowledge;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Infrastructure.Http;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>Коллекции базы знаний на сервере; ответ ИИ — платная задача ассистента.</summary>
public sealed class KnowledgeApiClient(ApiClient api, IBallotBalanceRefreshSignal balance) : IKnowledgeApiClient
{
    private const string Base = "/api/knowledge/collections";

    public async Task<IReadOnlyList<KnowledgeCollectionDto>> GetCollectionsAsync() =>
        await api.GetAsync<List<KnowledgeCollectionDto>>(Base).ConfigureAwait(false);

    public Task<KnowledgeCollectionDto> CreateCollectionAsync(CreateKnowledgeCollectionRequest request) =>
        api.PostAsync<KnowledgeCollectionDto>(Base, request);

    public Task<KnowledgeDocumentDto> AddDocumentAsync(Guid collectionId, AddKnowledgeDocumentRequest request) =>
        api.PostAsync<KnowledgeDocumentDto>($"{Base}/{collectionId}/documents", request);

    public async Task<IReadOnlyList<KnowledgeDocumentDto>> GetDocumentsAsync(Guid collectionId) =>
        await api.GetAsync<List<KnowledgeDocumentDto>>($"{Base}/{collectionId}/documents").ConfigureAwait(false);

    /// <summary>
    /// The query is percent-escaped so spaces, &amp; or # stay inside the q parameter; for example,
    /// a&amp;b is sent as q=a%26b.
    /// </summary>
    public async Task<IReadOnlyList<KnowledgeSearchResultItem>> SearchAsync(Guid collectionId, string query) =>
        await api.GetAsync<List<KnowledgeSearchResultItem>>(
            $"{Base}/{collectionId}/search?q={Uri.EscapeDataString(query)}").ConfigureAwait(false);

    public async Task<KnowledgeQueryResponse> QueryAsync(Guid collectionId, KnowledgeQueryRequest request)
    {
        var run = await api.PostAsync<AssistantTaskResult<string>>($"{Base}/{collectionId}/query", request).ConfigureAwait(false);
        // A run that charged nothing leaves the balance display alone.
        if (run.ChargedBallots > 0)
            balance.RequestRefresh();
        // A null result becomes an empty answer, so Answer is never null, even when Success is
        // false.
        return new KnowledgeQueryResponse { Success = run.Success, ErrorMessage = run.ErrorMessage, Answer = run.Result ?? "" };
    }
}
