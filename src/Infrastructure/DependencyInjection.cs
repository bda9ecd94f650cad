/*
 * Builds the client's service graph. It binds three configuration sections into option objects,
 * registers the authenticated HTTP pipeline and ApiClient, then calls each feature group's
 * registration method. The group methods are partial and are defined in the other
 * DependencyInjection files. A partial method declared without a body is removed, so that group
 * would register nothing.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Options;
using ZENVEVAN.Infrastructure.Http;
using ZENVEVAN.Infrastructure.Services;

namespace ZENVEVAN.Infrastructure;

/// <summary>Registers the options, the API client and every Infrastructure service of the client.</summary>
public static partial class DependencyInjection
{
    public static IServiceCollection AddInfrastructure(this IServiceCollection services, IConfiguration configuration)
    {
        // Options are bound once, here, and registered as ready instances, so later configuration
        // changes do not reach them.
        var api = new ApiServerOptions();
        configuration.GetSection("ApiServer").Bind(api);
        var legal = new LegalUrlsOptions();
        configuration.GetSection("LegalUrls").Bind(legal);
        var history = new GenerationHistoryOptions();
        configuration.GetSection("GenerationHistory").Bind(history);
        services.AddSingleton(api);
        services.AddSingleton(legal);
        services.AddSingleton(history);

        services.AddSingleton<AuthSessionStore>();
        services.AddSingleton<IAppNetworkState, AppNetworkState>();
        services.AddTransient<AuthTokenHandler>();
        // The lambda runs when the named client is created, so an empty or relative BaseUrl makes
        // new Uri throw at that point, not at registration. Every request on this client passes
        // through AuthTokenHandler.
        services.AddHttpClient(ApiClient.Name, c => c.BaseAddress = new Uri(api.BaseUrl))
            .AddHttpMessageHandler<AuthTokenHandler>();
        services.AddSingleton<ApiClient>();
        services.AddSingleton<ISettingsPersistence, JsonSettingsPersistence>();

        AddAccountServices(services);
        AddBillingServices(services);
        AddGenerationServices(services);
        AddHistoryServices(services);
        AddAssistantServices(services);
        AddAssistantToolsServices(services);
        return services;
    }

    static partial void AddAccountServices(IServiceCollection services);

    static partial void AddBillingServices(IServiceCollection services);

    static partial void AddGenerationServices(IServiceCollection services);

    static partial void AddHistoryServices(IServiceCollection services);

    static partial void AddAssistantServices(IServiceCollection services);

    static partial void AddAssistantToolsServices(IServiceCollection services);
}
