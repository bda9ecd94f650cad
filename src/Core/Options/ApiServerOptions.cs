namespace ZENVEVAN.Core.Options;

/// <summary>Секция "ApiServer".</summary>
public sealed class ApiServerOptions
{
    public string BaseUrl { get; set; } = string.Empty;

    /// <summary>Хосты, для которых не показывается предупреждение о сервере.</summary>
    public string[] TrustedHosts { get; set; } = [];
}
