/*
 * Checks that the chosen file exists and has an allowed extension, then parses it to trimmed text.
 * It returns either the full text with a length-capped preview or a Refuse result that carries
 * only a message for the user.
 */
using ZENVEVAN.Core.DTO.Assistant;
using ZENVEVAN.Core.Interfaces;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>
/// Читает выбранный учебный файл (.docx, .pdf, .rtf, .txt, .md) в простой текст через IFileParser.
/// Файл, который прочитать нельзя, возвращается отказом с текстом для пользователя.
/// </summary>
public sealed class LocalDocumentAttachService(IFileParser parser) : ILocalDocumentAttachService
{
    private static readonly string[] Extensions = [".docx", ".pdf", ".rtf", ".txt", ".md"];

    public string OpenFileDialogFilter => "Документы|*.docx;*.pdf;*.rtf;*.txt;*.md";

    public async Task<LocalDocumentAttachResult> AttachFromPathAsync(string path, int previewLimit)
    {
        var name = Path.GetFileName(path);
        if (!File.Exists(path))
            return Refuse($"Файл «{name}» не найден.");
        // The check ignores case, so report.PDF passes; a file with no extension gives an empty
        // string and is refused.
        if (!Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
            return Refuse($"Формат файла «{name}» не поддерживается. Выберите .docx, .pdf, .rtf, .txt или .md.");

        string text;
        try
        {
            text = (await parser.ParseFileAsync(path, CancellationToken.None).ConfigureAwait(false)).Trim();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation still propagates; any other parser failure becomes a message that
            // quotes the exception text.
            return Refuse($"Не удалось прочитать файл «{name}»: {ex.Message}");
        }

        if (text.Length == 0)
            return Refuse($"В файле «{name}» нет текста.");

        // The preview is the first previewLimit characters: 500 characters with a limit of 200
        // keep 200. previewLimit must not be negative, or the range slice throws.
        return new LocalDocumentAttachResult
        {
            Success = true,
            FilePath = path,
            PlainText = text,
            CharCount = text.Length,
            PreviewText = text.Length > previewLimit ? text[..previewLimit] : text
        };
    }

    private static LocalDocumentAttachResult Refuse(string message) => new() { Success = false, UserMessage = message };
}
