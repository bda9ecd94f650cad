using ZENVEVAN.Core.DTO.Moderation;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Infrastructure.Http;

namespace ZENVEVAN.Infrastructure.Moderation;

/// <summary>Support messages and dictionary suggestions sent to moderation, keyed by the device fingerprint.</summary>
public sealed class SuggestionSubmitClient(ApiClient api, ModerationReplyNotificationTracker replies) : ISuggestionSubmitClient
{
    /// <summary>Kind "Teacher" (Title = full name, with Position, Faculty, University) or "WorkType" (Title = name, with Structure).</summary>
    public sealed record SuggestionRequest(
        string Kind,
        string Title,
        string UserFingerprint,
        string Position = "",
        string Faculty = "",
        string University = "",
        string Structure = "");

    public Task SubmitMessageAsync(SubmitModerationMessageRequest request) =>
        api.PostAsync("/api/moderation/messages", request);

    public async Task<UserFeedbackResponse> GetUserFeedbackAsync(string fingerprint)
    {
        var feedback = await api.GetAsync<UserFeedbackResponse>(
            $"/api/moderation/feedback?fingerprint={Uri.EscapeDataString(fingerprint)}").ConfigureAwait(false);
        replies.NoteReplies(feedback);
        return feedback;
    }

    public Task SubmitSuggestionAsync(SuggestionRequest request) =>
        api.PostAsync("/api/moderation/suggestions", request);
}
