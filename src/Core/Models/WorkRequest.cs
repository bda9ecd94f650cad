namespace ZENVEVAN.Core.Models;

/// <summary>Параметры работы и данные вуза для титульного листа.</summary>
public sealed class WorkRequest
{
    public string WorkType { get; set; } = string.Empty;

    public string Discipline { get; set; } = string.Empty;

    public string Theme { get; set; } = string.Empty;

    public string RequestText { get; set; } = string.Empty;

    /// <summary>Полное наименование вуза.</summary>
    public string UniversityName { get; set; } = string.Empty;

    public string FacultyName { get; set; } = string.Empty;

    public string City { get; set; } = string.Empty;
}
