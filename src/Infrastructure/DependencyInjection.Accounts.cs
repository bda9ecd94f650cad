/*
 * Registers the account, consent, onboarding, toast and session services. Each is a singleton, so
 * every consumer shares one instance for the application's lifetime.
 */
using Microsoft.Extensions.DependencyInjection;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Infrastructure.Services;

namespace ZENVEVAN.Infrastructure;

public static partial class DependencyInjection
{
    static partial void AddAccountServices(IServiceCollection services)
    {
        services.AddSingleton<IAuthenticationService, AuthenticationService>();
        services.AddSingleton<ICurrentUserAccessor, CurrentUserAccessor>();
        services.AddSingleton<IAccountLifecycleClient, AccountLifecycleClient>();
        services.AddSingleton<ISafeLauncherService, SafeLauncherService>();
        services.AddSingleton<IProductAnalyticsTracker, ProductAnalyticsTracker>();
        services.AddSingleton<ILegalConsentService, LegalConsentService>();
        services.AddSingleton<ILegalDocumentBrowser, LegalDocumentBrowser>();
        services.AddSingleton<IAssistantFeatureSyncService, AssistantFeatureSyncService>();
        // Onboarding and the campaign choice both use ShownOnceFlag but with different settings
        // keys. This gives two separate instances that record completion independently.
        services.AddSingleton<IOnboardingService>(sp =>
            new ShownOnceFlag(sp.GetRequiredService<ISettingsPersistence>(), "Onboarding:Completed"));
        services.AddSingleton<ICampaignChoiceService>(sp =>
            new ShownOnceFlag(sp.GetRequiredService<ISettingsPersistence>(), "CampaignChoice:Completed"));
        // The concrete toast service is registered first, and the interface resolves to that same
        // object. Code asking for either type therefore gets one instance.
        services.AddSingleton<InAppToastService>();
        services.AddSingleton<IInAppToastService>(sp => sp.GetRequiredService<InAppToastService>());
        services.AddSingleton<ClientSessionNotifications>();
        services.AddSingleton<IClientFingerprintService, ClientFingerprintService>();
    }
}
