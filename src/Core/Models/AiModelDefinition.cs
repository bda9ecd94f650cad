namespace ZENVEVAN.Core.Models;

/// <summary>Модель ИИ, доступная для генерации.</summary>
public sealed class AiModelDefinition
{
    public string Id { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;
}
