/*
 * Lists AI models, looks one up by id, and names the default model's id.
 */
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>Доступные модели ИИ.</summary>
public interface IAiModelCatalog
{
    string DefaultModelId { get; }

    IReadOnlyList<AiModelDefinition> GetAll();

    AiModelDefinition? GetModel(string id);
}
