/*
 * Registers the balance and subscription clients as singletons; both take the ApiClient registered
 * in AddInfrastructure.
 */
using Microsoft.Extensions.DependencyInjection;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Infrastructure.Billing;

namespace ZENVEVAN.Infrastructure;

public static partial class DependencyInjection
{
    static partial void AddBillingServices(IServiceCollection services)
    {
        services.AddSingleton<IBallotService, BallotService>();
        services.AddSingleton<ISubscriptionClient, SubscriptionClient>();
    }
}
