/*
 * Each registration here maps an interface straight to a class as a singleton. Each service is
 * therefore built once on first request and then reused everywhere.
 */
using Microsoft.Extensions.DependencyInjection;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Infrastructure.Dictionaries;
using ZENVEVAN.Infrastructure.Export;
using ZENVEVAN.Infrastructure.Generation;
using ZENVEVAN.Infrastructure.Services;

namespace ZENVEVAN.Infrastructure;

public static partial class DependencyInjection
{
    /// <summary>Generation page: the paper, its estimate, attached files, export, dictionaries and pickers.</summary>
    static partial void AddGenerationServices(IServiceCollection services)
    {
        // The balance refresh signal is one shared instance, so whatever raises it and whatever
        // listens to it use the same object.
        services.AddSingleton<IBallotBalanceRefreshSignal, BallotBalanceRefreshSignal>();
        services.AddSingleton<IWorkflowOrchestrator, WorkflowOrchestrator>();
        services.AddSingleton<IFileParser, FileParser>();
        services.AddSingleton<IExportService, ExportService>();
        services.AddSingleton<IPreviewService, PreviewService>();
        services.AddSingleton<ITeacherRepository, TeacherRepository>();
        services.AddSingleton<IWorkTypeRepository, WorkTypeRepository>();
        // UniversityRequirementsService takes the IWorkTypeRepository registered just above and
        // builds its list from it.
        services.AddSingleton<IUniversityRequirementsService, UniversityRequirementsService>();
        services.AddSingleton<IAiModelCatalog, AiModelCatalog>();
        services.AddSingleton<ITemplateService, TemplateService>();
    }
}
