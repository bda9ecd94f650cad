using ZENVEVAN.Core.DTO.Moderation;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Infrastructure.Services;

namespace ZENVEVAN.Infrastructure.Moderation;

/// <summary>Counts moderator replies newer than the last time the support page was opened (kept in moderation-seen.json).</summary>
public sealed class ModerationReplyNotificationTracker : IModerationReplyNotificationTracker
{
    public sealed class Seen
    {
        public DateTime SeenUntil { get; set; }
    }

    private readonly JsonFileStore<Seen> _file = new("moderation-seen.json");
    private readonly object _gate = new();
    private DateTime? _seenUntil;
    private DateTime _latestReply;
    private int _unreadCount;

    public int UnreadCount => _unreadCount;

    public event EventHandler? UnreadCountChanged;

    /// <summary>Recounts from the user's feedback; returns how many replies are unread.</summary>
    public async Task<int> UpdateAsync(UserFeedbackResponse feedback)
    {
        _seenUntil ??= (await _file.ReadAsync().ConfigureAwait(false))?.SeenUntil ?? DateTime.MinValue;
        NoteReplies(feedback);
        SetCount(Replies(feedback).Count(m => m.RepliedAt > _seenUntil));
        return _unreadCount;
    }

    /// <summary>
    /// Remembers the newest reply any caller fetched, so that opening the support page marks as seen
    /// the replies it showed, also those the worker has not polled yet.
    /// </summary>
    public void NoteReplies(UserFeedbackResponse feedback)
    {
        lock (_gate)
            _latestReply = Replies(feedback).Select(m => m.RepliedAt!.Value).DefaultIfEmpty(_latestReply).Max();
    }

    private static IEnumerable<UserFeedbackMessageDto> Replies(UserFeedbackResponse feedback) =>
        feedback.Messages.Where(m => !string.IsNullOrWhiteSpace(m.ModeratorReply) && m.RepliedAt is not null);

    public async Task MarkAllAsSeenAsync()
    {
        lock (_gate)
            _seenUntil = _latestReply > (_seenUntil ?? DateTime.MinValue) ? _latestReply : _seenUntil;
        await _file.WriteAsync(new Seen { SeenUntil = _seenUntil ?? DateTime.MinValue }).ConfigureAwait(false);
        SetCount(0);
    }

    private void SetCount(int count)
    {
        if (Interlocked.Exchange(ref _unreadCount, count) != count)
            UnreadCountChanged?.Invoke(this, EventArgs.Empty);
    }
}
