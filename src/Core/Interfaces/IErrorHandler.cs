namespace ZENVEVAN.Core.Interfaces;

/// <summary>Логирует исключение и показывает его пользователю с контекстом.</summary>
public interface IErrorHandler
{
    void Handle(Exception exception, string? context = null);

    Task HandleAsync(Exception exception, string? context = null, CancellationToken cancellationToken = default);
}
