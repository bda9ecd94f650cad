namespace ZENVEVAN.Core.Options;

/// <summary>Секция "Updates".</summary>
public sealed class UpdatesOptions
{
    /// <summary>Задержка проверки после запуска.</summary>
    public int CheckDelaySeconds { get; set; }

    /// <summary>Адрес каталога загрузки установщика.</summary>
    public string? Url { get; set; }
}
