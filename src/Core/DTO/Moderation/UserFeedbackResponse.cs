namespace ZENVEVAN.Core.DTO.Moderation;

/// <summary>Сообщения пользователя в модерацию и его предложения в справочники с их статусами.</summary>
public sealed class UserFeedbackResponse
{
    public List<UserFeedbackMessageDto> Messages { get; set; } = [];

    public List<UserFeedbackSuggestionDto> Suggestions { get; set; } = [];
}
