/*
 * Opens the offer or privacy URL through the launcher, and silently does nothing when the
 * configured URL is null, empty or whitespace.
 */
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Options;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>Открывает оферту и политику конфиденциальности по адресам из LegalUrls.</summary>
public sealed class LegalDocumentBrowser(LegalUrlsOptions options, ISafeLauncherService launcher) : ILegalDocumentBrowser
{
    public void OpenOffer() => Open(options.OfferUrl);

    public void OpenPrivacy() => Open(options.PrivacyUrl);

    private void Open(string? url)
    {
        if (!string.IsNullOrWhiteSpace(url))
            launcher.OpenUrl(url);
    }
}
