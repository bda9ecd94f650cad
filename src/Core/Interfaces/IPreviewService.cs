using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>Сборка DOCX для предпросмотра.</summary>
public interface IPreviewService
{
    /// <summary>Возвращает путь к созданному файлу.</summary>
    Task<string> GeneratePreviewAsync(string generatedText, Student? student, Teacher? teacher, WorkRequest? workRequest, CancellationToken cancellationToken);
}
