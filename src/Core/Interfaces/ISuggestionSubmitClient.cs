using ZENVEVAN.Core.DTO.Moderation;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>Сообщения модерации и ответы на них.</summary>
public interface ISuggestionSubmitClient
{
    Task SubmitMessageAsync(SubmitModerationMessageRequest request);

    Task<UserFeedbackResponse> GetUserFeedbackAsync(string fingerprint);
}
