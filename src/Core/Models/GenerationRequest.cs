/*
 * Carries every input of one generation as mutable properties. Strings default to empty and
 * SourceFiles to an empty list, so none is null unless it is set so.
 */
namespace ZENVEVAN.Core.Models;

/// <summary>Запрос на оценку стоимости и генерацию работы.</summary>
public sealed class GenerationRequest
{
    public string Theme { get; set; } = string.Empty;

    public string WorkType { get; set; } = string.Empty;

    public string Discipline { get; set; } = string.Empty;

    public string RequestText { get; set; } = string.Empty;

    /// <summary>Текст прикреплённых файлов («Содержимое файлов:\n…»), либо пусто.</summary>
    public string AdditionalInfo { get; set; } = string.Empty;

    public string TemplateName { get; set; } = string.Empty;

    public string StudentName { get; set; } = string.Empty;

    public string StudentGroup { get; set; } = string.Empty;

    public string StudentDirection { get; set; } = string.Empty;

    public string TeacherName { get; set; } = string.Empty;

    public string TeacherPosition { get; set; } = string.Empty;

    public string TeacherFaculty { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to Docx, the enum's zero value.
    /// </summary>
    public ExportFormat SelectedExportFormat { get; set; }

    public string AiModelId { get; set; } = string.Empty;

    /// <summary>
    /// Each instance gets its own new list, so requests never share one.
    /// </summary>
    public List<string> SourceFiles { get; set; } = [];

    public string SelectedUniversity { get; set; } = string.Empty;

    public string CustomUniversityName { get; set; } = string.Empty;

    public string CustomFacultyName { get; set; } = string.Empty;

    public string CustomCity { get; set; } = string.Empty;
}
