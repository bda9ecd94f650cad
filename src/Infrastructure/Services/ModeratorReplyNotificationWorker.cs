/*
 * Each 30-second tick fetches the feedback for this device's fingerprint, passes it to the reply
 * tracker, and toasts when the tracker's unread count grows.
 */
using Microsoft.Extensions.Logging;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Infrastructure.Moderation;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>Polls the user's support messages; a new moderator reply raises the unread badge and a toast.</summary>
public sealed class ModeratorReplyNotificationWorker(
    ISuggestionSubmitClient client,
    IClientFingerprintService fingerprint,
    ModerationReplyNotificationTracker tracker,
    InAppToastService toasts,
    ILogger<ModeratorReplyNotificationWorker> logger)
    : PollingWorker(TimeSpan.FromSeconds(30), logger)
{
    protected override async Task TickAsync(CancellationToken ct)
    {
        // The count is taken before the update, so only growth toasts: 2 unread before and 5 after
        // still shows a single toast, and 3 then 3 shows none.
        var before = tracker.UnreadCount;
        var feedback = await client.GetUserFeedbackAsync(fingerprint.GetFingerprint()).ConfigureAwait(false);
        if (await tracker.UpdateAsync(feedback).ConfigureAwait(false) > before)
            toasts.Show("Ответ поддержки", "Модератор ответил на ваше сообщение.", InAppToastKind.Success);
    }
}
