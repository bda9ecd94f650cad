/*
 * Counts unread moderator replies, raises an event when the count changes, and marks all replies
 * seen.
 */
namespace ZENVEVAN.Core.Interfaces;

/// <summary>Непрочитанные ответы модераторов.</summary>
public interface IModerationReplyNotificationTracker
{
    int UnreadCount { get; }

    event EventHandler? UnreadCountChanged;

    Task MarkAllAsSeenAsync();
}
