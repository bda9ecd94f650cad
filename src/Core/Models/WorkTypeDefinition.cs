namespace ZENVEVAN.Core.Models;

/// <summary>Тип работы и его структура. Отрицательный Id — локальная запись пользователя.</summary>
public sealed class WorkTypeDefinition
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Structure { get; set; } = string.Empty;
}
