/*
 * Registers options bound from the SfSyncState configuration section, a scoped ISfSyncStateService
 * and the SfSyncStateCleanupService hosted service.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using CYVITIX.Services.Messaging.Services;

namespace CYVITIX.Services.Messaging.Extensions;

public static class SfSyncServiceExtensions
{
    public static IServiceCollection AddSfSyncServices(this IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<SfSyncStateOptions>(configuration.GetSection("SfSyncState"));
        services.AddScoped<ISfSyncStateService, SfSyncStateService>();
        services.AddHostedService<SfSyncStateCleanupService>();
        return services;
    }
}
