namespace ZENVEVAN.Core.Interfaces;

/// <summary>Переносит флаги функций ассистента с сервера в AssistantOptions.</summary>
public interface IAssistantFeatureSyncService
{
    Task SyncFromServerAsync();
}
