namespace ZENVEVAN.Core.Interfaces;

/// <summary>Пакет баллов для покупки; Title — подпись для списка.</summary>
public sealed record BallotPackage(int Ballots, decimal PriceRub, string Title)
{
    public decimal Price => PriceRub;
}
