/*
 * Checks the Ed25519 signature on a Sparkle appcast item before it is used. The signature is read
 * from the enclosure's edSignature attribute and verified with a Base64 raw public key over the
 * UTF-8 bytes of the enclosure URL.
 */
using System.Text;
using System.Xml.Linq;
using NSec.Cryptography;

namespace ZenveVan.Mac.Services;

/// <summary>Парсинг и проверка Sparkle/WinSparkle appcast.xml (Ed25519).</summary>
public static class SparkleFeedVerifier
{
    private static readonly SignatureAlgorithm Algorithm = SignatureAlgorithm.Ed25519;

    /// <summary>
    /// Returns false with a reason for a missing enclosure, signature or key, checked in that
    /// order, or when decoding or import throws. A signature that simply does not match returns
    /// false with failureReason left null.
    /// </summary>
    public static bool TryVerifyEnclosure(XElement item, XNamespace sparkleNs, string publicEdKeyBase64, out string? failureReason)
    {
        failureReason = null;
        var enclosure = item.Element("enclosure");
        if (enclosure == null)
        {
            failureReason = "missing enclosure";
            return false;
        }

        var signature = enclosure.Attribute(sparkleNs + "edSignature")?.Value
                        ?? enclosure.Attribute("sparkle:edSignature")?.Value;
        if (string.IsNullOrWhiteSpace(signature))
        {
            failureReason = "missing edSignature";
            return false;
        }

        if (string.IsNullOrWhiteSpace(publicEdKeyBase64))
        {
            failureReason = "public key not configured";
            return false;
        }

        // A missing url attribute gives an empty payload instead of a failure, so the signature is
        // checked against zero bytes.
        var downloadUrl = enclosure.Attribute("url")?.Value ?? string.Empty;
        var payload = Encoding.UTF8.GetBytes(downloadUrl);

        try
        {
            var publicKeyBytes = Convert.FromBase64String(publicEdKeyBase64);
            var signatureBytes = Convert.FromBase64String(signature);
            // RawPublicKey expects the bare 32-byte Ed25519 key; a key of another length makes
            // Import throw, which is caught below.
            var publicKey = PublicKey.Import(Algorithm, publicKeyBytes, KeyBlobFormat.RawPublicKey);
            return Algorithm.Verify(publicKey, payload, signatureBytes);
        }
        catch (Exception ex)
        {
            failureReason = ex.Message;
            return false;
        }
    }
}
