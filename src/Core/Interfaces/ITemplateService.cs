/*
 * Returns the names of the formatting templates synchronously as strings.
 */
namespace ZENVEVAN.Core.Interfaces;

/// <summary>Шаблоны оформления работы.</summary>
public interface ITemplateService
{
    IReadOnlyList<string> GetAvailableTemplates();
}
