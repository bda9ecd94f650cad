namespace ZENVEVAN.Core.DTO.Moderation;

/// <summary>
/// Предложение в справочник. Kind: "Teacher" или тип работы;
/// Status: Pending, Approved, Rejected, Merged, Duplicate, Expired.
/// </summary>
public sealed class UserFeedbackSuggestionDto
{
    public string Kind { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;

    public string? ReviewerComment { get; set; }

    public DateTime? ReviewedAt { get; set; }

    public DateTime CreatedAt { get; set; }
}
