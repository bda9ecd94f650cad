namespace ZENVEVAN.Core.DTO.Moderation;

/// <summary>Сообщение пользователя в модерацию.</summary>
public sealed class SubmitModerationMessageRequest
{
    public string Message { get; set; } = string.Empty;

    /// <summary>Имя значения ModerationMessageType: Bug, Suggestion, Feedback или ModerationRequest.</summary>
    public string Type { get; set; } = string.Empty;

    public string UserFingerprint { get; set; } = string.Empty;

    public string? AppVersion { get; set; }
}
