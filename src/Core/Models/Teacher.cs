namespace ZENVEVAN.Core.Models;

/// <summary>Преподаватель (руководитель работы). Отрицательный Id — локальная запись пользователя.</summary>
public sealed class Teacher
{
    public int Id { get; set; }

    public string FullName { get; set; } = string.Empty;

    public string Position { get; set; } = string.Empty;

    public string Faculty { get; set; } = string.Empty;

    public string? University { get; set; }
}
