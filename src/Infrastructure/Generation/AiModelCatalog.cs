/*
 * A fixed list of two generation models, each with an id and a display name; the first entry
 * supplies the default id.
 */
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Infrastructure.Generation;

/// <summary>Модели, которые сервер предлагает для генерации работы; первая — модель по умолчанию.</summary>
public sealed class AiModelCatalog : IAiModelCatalog
{
    private static readonly AiModelDefinition[] Models =
    [
        new() { Id = "standard", DisplayName = "Стандартная" },
        new() { Id = "advanced", DisplayName = "Расширенная" }
    ];

    public string DefaultModelId => Models[0].Id;

    public IReadOnlyList<AiModelDefinition> GetAll() => Models;

    /// <summary>
    /// The match ignores case, so "Advanced" finds "advanced"; an unknown id gives null.
    /// </summary>
    public AiModelDefinition? GetModel(string id) =>
        Models.FirstOrDefault(m => string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase));
}
