namespace ZENVEVAN.Core.Interfaces;

/// <summary>Доступ к функциям ассистента по подписке; ключ функции — например "DocumentAnalysis".</summary>
public interface IAssistantSubscriptionUiAccess
{
    event EventHandler? AccessChanged;

    AssistantSubscriptionUiState GetFeatureState(string featureKey);

    Task RefreshFeatureAsync(string featureKey, CancellationToken cancellationToken = default);
}
