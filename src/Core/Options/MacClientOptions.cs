namespace ZENVEVAN.Core.Options;

/// <summary>Секция "MacClient": лента обновлений.</summary>
public sealed class MacClientOptions
{
    public bool SparkleEnabled { get; set; }

    public string SparkleFeedUrl { get; set; } = string.Empty;

    public bool RequireSignedAppcast { get; set; }

    /// <summary>Открытый ключ Ed25519 (32 байта) в base64.</summary>
    public string SparklePublicEdKey { get; set; } = string.Empty;
}
