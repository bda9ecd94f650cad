/*
 * Registers the knowledge-base and mentor API clients as singletons. AddInfrastructure calls this
 * method after the assistant services.
 */
using Microsoft.Extensions.DependencyInjection;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Infrastructure.Services;

namespace ZENVEVAN.Infrastructure;

public static partial class DependencyInjection
{
    static partial void AddAssistantToolsServices(IServiceCollection services)
    {
        services.AddSingleton<IKnowledgeApiClient, KnowledgeApiClient>();
        services.AddSingleton<IMentorApiClient, MentorApiClient>();
    }
}
