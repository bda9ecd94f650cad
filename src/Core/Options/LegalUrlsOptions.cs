namespace ZENVEVAN.Core.Options;

/// <summary>Секция "LegalUrls": юридические документы и страница загрузки.</summary>
public sealed class LegalUrlsOptions
{
    /// <summary>Подпись текущих версий документов.</summary>
    public string VersionLabel { get; set; } = string.Empty;

    public string? OfferUrl { get; set; }

    public string? PrivacyUrl { get; set; }

    public string? DownloadUrl { get; set; }
}
