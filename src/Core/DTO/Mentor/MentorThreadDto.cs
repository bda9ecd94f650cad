namespace ZENVEVAN.Core.DTO.Mentor;

/// <summary>Диалог с наставником.</summary>
public sealed class MentorThreadDto
{
    public Guid Id { get; set; }
    public string Title { get; set; } = string.Empty;
}
