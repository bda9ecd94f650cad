/*
 * Exposes purchasable ballot packages, refreshes the balance and buys a package; balance changes
 * are published through an event carrying an int.
 */
namespace ZENVEVAN.Core.Interfaces;

/// <summary>Баланс баллов и покупка пакетов в интерфейсе.</summary>
public interface IBallotUiService
{
    event EventHandler<int>? BalanceChanged;

    IReadOnlyList<BallotPackage> AvailablePackages { get; }

    Task RefreshAsync(CancellationToken cancellationToken = default);

    Task<bool> PurchasePackageAsync(BallotPackage package, CancellationToken cancellationToken = default);
}
