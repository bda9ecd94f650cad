/*
 * Opens an existing DOCX by path, or previews generated text with an optional student, teacher and
 * request; both calls can be cancelled.
 */
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>Открытие готового DOCX и предпросмотр сгенерированного текста.</summary>
public interface IPreviewUiService
{
    Task OpenDocxAsync(string docxPath, CancellationToken cancellationToken = default);

    Task ShowPreviewAsync(string generatedText, Student? student, Teacher? teacher, WorkRequest? workRequest, CancellationToken cancellationToken = default);
}
