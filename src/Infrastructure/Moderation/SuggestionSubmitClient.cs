using ZENVEVAN.Core.DTO.Moderation;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Infrastructure.Http;

namespace ZENVEVAN.Infrastructure.Moderation;

/// <summary>Support messages and dictionary suggestions sent to moderation, keyed by the device fingerprint.</summary>
public sealed class SuggestionSubmitClient(ApiClient api) : ISuggestionSubmitClient
{
    public sealed record SuggestionRequest(string Kind, string Title, string Details, string UserFingerprint);

    public Task SubmitMessageAsync(SubmitModerationMessageRequest request) =>
        api.PostAsync("/api/moderation/messages", request);

    public Task<UserFeedbackResponse> GetUserFeedbackAsync(string fingerprint) =>
        api.GetAsync<UserFeedbackResponse>($"/api/moderation/feedback?fingerprint={Uri.EscapeDataString(fingerprint)}");

    /// <summary>Kind is "Teacher" or "WorkType".</summary>
    public Task SubmitSuggestionAsync(SuggestionRequest request) =>
        api.PostAsync("/api/moderation/suggestions", request);
}
