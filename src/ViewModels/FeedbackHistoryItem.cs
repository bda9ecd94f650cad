/*
 * Holds one feedback entry as init-only values; HasReply is derived and is true only when Reply
 * has non-whitespace text.
 */
namespace ZenveVan.Mac.ViewModels;

public sealed class FeedbackHistoryItem
{
    public string Title { get; init; } = string.Empty;
    public string Body { get; init; } = string.Empty;
    public string? Reply { get; init; }
    public string StatusLabel { get; init; } = string.Empty;
    public DateTime SortDate { get; init; }
    public bool HasReply => !string.IsNullOrWhiteSpace(Reply);
}
