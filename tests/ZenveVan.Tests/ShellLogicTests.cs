/*
 * Checks two pieces of shell logic without starting a host. The first is the update-feed enclosure
 * check, given items built by Item with an Ed25519 signature over the enclosure URL. The second is
 * the navigation converter that tells the sidebar whether an item matches the current route. Each
 * test builds its inputs in memory and asserts on the returned values.
 */
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using NSec.Cryptography;
using Xunit;
using ZenveVan.Mac.Converters;
using ZenveVan.Mac.Services;
using ZENVEVAN.Core.Navigation;

namespace ZenveVan.Tests;

/// <summary>First-commit logic that needs no server: the update feed's signature check and the sidebar's active item.</summary>
public class ShellLogicTests
{
    /// <summary>
    /// Namespace of the edSignature attribute on each built item; the same value is passed to
    /// TryVerifyEnclosure with each item.
    /// </summary>
    private static readonly XNamespace Sparkle = "http://www.andymatuschak.org/xml-namespaces/sparkle";

    /// <summary>
    /// Builds a bare feed item whose enclosure carries the URL and signature exactly as given; an
    /// empty signature still writes the attribute, with an empty value.
    /// </summary>
    private static XElement Item(string url, string signature) =>
        new("item", new XElement("enclosure", new XAttribute("url", url), new XAttribute(Sparkle + "edSignature", signature)));

    [Fact]
    public void UpdateCheck_AcceptsSignedEnclosure_RefusesChangedUrlOrOtherKey()
    {
        var algorithm = SignatureAlgorithm.Ed25519;
        // The key must allow plaintext export because its public half is exported as raw bytes and
        // Base64-encoded, the form the verifier receives.
        using var key = Key.Create(algorithm, new KeyCreationParameters { ExportPolicy = KeyExportPolicies.AllowPlaintextExport });
        var publicKey = Convert.ToBase64String(key.PublicKey.Export(KeyBlobFormat.RawPublicKey));
        const string url = "https://updates.example/ZenveVan-1.2.0.dmg";
        // The signed message is the UTF-8 bytes of the URL alone, so any change to the URL is
        // expected to break the signature.
        var signature = Convert.ToBase64String(algorithm.Sign(key, Encoding.UTF8.GetBytes(url)));

        Assert.True(SparkleFeedVerifier.TryVerifyEnclosure(Item(url, signature), Sparkle, publicKey, out _));
        // Appending ?x keeps the signature but changes the signed text, which must be refused.
        Assert.False(SparkleFeedVerifier.TryVerifyEnclosure(Item(url + "?x", signature), Sparkle, publicKey, out _));

        // A second, unrelated key pair: the genuine signature checked against its public key must
        // fail.
        using var other = Key.Create(algorithm, new KeyCreationParameters { ExportPolicy = KeyExportPolicies.AllowPlaintextExport });
        var otherKey = Convert.ToBase64String(other.PublicKey.Export(KeyBlobFormat.RawPublicKey));
        Assert.False(SparkleFeedVerifier.TryVerifyEnclosure(Item(url, signature), Sparkle, otherKey, out _));
        // An empty signature value is expected to be reported as missing, with that exact reason
        // text.
        Assert.False(SparkleFeedVerifier.TryVerifyEnclosure(Item(url, ""), Sparkle, publicKey, out var reason));
        Assert.Equal("missing edSignature", reason);
    }

    [Fact]
    public void Sidebar_MarksOnlyTheCurrentRoute_ByEnumOrName()
    {
        var converter = new NavRouteActiveConverter();
        // Calls the converter as a binding would, asking for bool with the invariant culture.
        object? Active(object? current, object? parameter) =>
            converter.Convert(current, typeof(bool), parameter, CultureInfo.InvariantCulture);

        // The parameter may be a route name in any letter case or the enum value itself; another
        // route's name, an unknown name or a null current route must all yield false.
        Assert.Equal(true, Active(AppRoute.History, "history"));
        Assert.Equal(true, Active(AppRoute.Mentor, AppRoute.Mentor));
        Assert.Equal(false, Active(AppRoute.History, "Settings"));
        Assert.Equal(false, Active(AppRoute.History, "no-such-route"));
        Assert.Equal(false, Active(null, "history"));
    }
}
