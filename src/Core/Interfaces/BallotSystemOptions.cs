/*
 * Holds the ballot-system settings, which here are only an optional list of purchase packages.
 */
namespace ZENVEVAN.Core.Interfaces;

/// <summary>Секция "BallotSystem" настроек.</summary>
public sealed class BallotSystemOptions
{
    public List<BallotPurchasePackageOptions>? PurchasePackages { get; set; }
}
