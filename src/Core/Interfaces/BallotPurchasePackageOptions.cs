/*
 * Holds one purchasable ballot package bound from settings; Title may be absent.
 */
namespace ZENVEVAN.Core.Interfaces;

/// <summary>Пакет баллов из секции "BallotSystem:PurchasePackages".</summary>
public sealed class BallotPurchasePackageOptions
{
    public string? Title { get; set; }

    public int Ballots { get; set; }

    public decimal PriceRub { get; set; }
}
