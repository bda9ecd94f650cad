/*
 * Registers the assistant workflow orchestrator and local document attachment as singletons.
 * AddInfrastructure calls this method along with the other groups.
 */
using Microsoft.Extensions.DependencyInjection;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Infrastructure.Services;

namespace ZENVEVAN.Infrastructure;

public static partial class DependencyInjection
{
    static partial void AddAssistantServices(IServiceCollection services)
    {
        services.AddSingleton<IAssistantWorkflowOrchestrator, AssistantWorkflowOrchestrator>();
        services.AddSingleton<ILocalDocumentAttachService, LocalDocumentAttachService>();
    }
}
