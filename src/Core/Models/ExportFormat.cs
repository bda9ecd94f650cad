namespace ZENVEVAN.Core.Models;

/// <summary>Формат сохраняемого документа; Docx — значение по умолчанию.</summary>
public enum ExportFormat
{
    Docx = 0,
    Pdf = 1,
    Markdown = 2
}
