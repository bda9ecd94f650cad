namespace ZENVEVAN.Core.Models;

/// <summary>Результат генерации: текст работы и путь к временному DOCX.</summary>
public sealed class GenerationResult
{
    public string? GeneratedText { get; set; }

    public string? TempDocxPath { get; set; }
}
