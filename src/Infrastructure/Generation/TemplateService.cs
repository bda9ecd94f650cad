using ZENVEVAN.Core.Interfaces;

namespace ZENVEVAN.Infrastructure.Generation;

/// <summary>Шаблоны оформления: пока один, «Стандартный» (титульный лист и текст по заголовкам).</summary>
public sealed class TemplateService : ITemplateService
{
    private static readonly string[] Templates = ["Стандартный"];

    public IReadOnlyList<string> GetAvailableTemplates() => Templates;
}
