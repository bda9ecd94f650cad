using ZENVEVAN.Core.DTO.Knowledge;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>Коллекции базы знаний пользователя.</summary>
public interface IKnowledgeApiClient
{
    Task<IReadOnlyList<KnowledgeCollectionDto>> GetCollectionsAsync();

    Task<KnowledgeCollectionDto> CreateCollectionAsync(CreateKnowledgeCollectionRequest request);

    Task<KnowledgeDocumentDto> AddDocumentAsync(Guid collectionId, AddKnowledgeDocumentRequest request);

    Task<IReadOnlyList<KnowledgeDocumentDto>> GetDocumentsAsync(Guid collectionId);

    Task<IReadOnlyList<KnowledgeSearchResultItem>> SearchAsync(Guid collectionId, string query);

    /// <summary>Ответ ИИ по коллекции; отказ возвращается в ответе, а не исключением.</summary>
    Task<KnowledgeQueryResponse> QueryAsync(Guid collectionId, KnowledgeQueryRequest request);
}
