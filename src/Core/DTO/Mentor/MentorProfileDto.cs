namespace ZENVEVAN.Core.DTO.Mentor;

/// <summary>Учебный профиль пользователя для ИИ-наставника.</summary>
public sealed class MentorProfileDto
{
    public string University { get; set; } = string.Empty;
    public string Specialty { get; set; } = string.Empty;
    public string Disciplines { get; set; } = string.Empty;
}
