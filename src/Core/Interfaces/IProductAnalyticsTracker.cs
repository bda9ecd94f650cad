namespace ZENVEVAN.Core.Interfaces;

/// <summary>Продуктовая аналитика; методы не бросают исключений.</summary>
public interface IProductAnalyticsTracker
{
    Task TrackAsync(string eventName, IReadOnlyDictionary<string, string> properties, CancellationToken cancellationToken = default);

    /// <summary>Отправляет событие только при первом вызове с данным ключом.</summary>
    Task TrackOnceAsync(string onceKey, string eventName, IReadOnlyDictionary<string, string> properties);

    Task TrackPaymentSuccessAsync(int ballots, decimal amountRub, CancellationToken cancellationToken);
}
