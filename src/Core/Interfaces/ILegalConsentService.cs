namespace ZENVEVAN.Core.Interfaces;

/// <summary>Согласие с офертой и политикой конфиденциальности.</summary>
public interface ILegalConsentService
{
    Task SyncFromServerAsync();

    Task RefreshDocumentVersionsAsync();

    Task<bool> IsCurrentConsentAcceptedAsync();

    /// <summary>Записывает принятие текущих версий оферты и политики.</summary>
    Task RecordConsentAsync();
}
