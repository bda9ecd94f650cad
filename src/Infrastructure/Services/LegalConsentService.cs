using Microsoft.Extensions.Logging;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Infrastructure.Http;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>
/// Текущие версии оферты и политики берутся с сервера; согласие пользователя хранит сервер.
/// Согласие действует, пока принятые версии совпадают с текущими.
/// </summary>
public sealed class LegalConsentService(ApiClient api, ILogger<LegalConsentService> logger) : ILegalConsentService
{
    private sealed record Versions(string? OfferVersion, string? PrivacyVersion);

    private Versions? _current;
    private Versions? _accepted;

    public async Task SyncFromServerAsync()
    {
        await RefreshDocumentVersionsAsync().ConfigureAwait(false);
        _accepted = await api.GetAsync<Versions>("/api/legal/consent").ConfigureAwait(false);
    }

    /// <summary>Keeps the last known versions when the server cannot be reached.</summary>
    public async Task RefreshDocumentVersionsAsync()
    {
        try
        {
            _current = await api.GetAsync<Versions>("/api/legal/documents").ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            logger.LogWarning(ex, "Legal document versions not refreshed");
        }
    }

    /// <summary>Asks the server each time, so a consent given on another device or by another user is seen.</summary>
    public async Task<bool> IsCurrentConsentAcceptedAsync()
    {
        if (_current is null)
            await RefreshDocumentVersionsAsync().ConfigureAwait(false);
        try
        {
            _accepted = await api.GetAsync<Versions>("/api/legal/consent").ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            logger.LogWarning(ex, "Legal consent not read");
            return false;
        }
        return _current is { OfferVersion: not null, PrivacyVersion: not null } current &&
               _accepted == current;
    }

    public async Task RecordConsentAsync()
    {
        if (_current is null)
            await RefreshDocumentVersionsAsync().ConfigureAwait(false);
        var current = _current ?? throw new InvalidOperationException("Не удалось получить версии документов. Проверьте подключение.");
        await api.PostAsync("/api/legal/consent", new { current.OfferVersion, current.PrivacyVersion }).ConfigureAwait(false);
        _accepted = current;
    }
}
