/*
 * Wires platform usage tracking from the PlatformUsageTracking configuration section. It registers
 * a singleton event channel, a singleton recorder, a scoped audit publisher and a hosted publisher
 * service.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using CYVITIX.Service.Base.Services.PlatformUsage;
using CYVITIX.Services.Messaging.Services.Audit;
using CYVITIX.Services.Messaging.Services.PlatformUsage;

namespace CYVITIX.Services.Messaging.Extensions;

public static class PlatformUsageServiceCollectionExtensions
{
    public static IServiceCollection AddPlatformUsageTracking(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        services.Configure<PlatformUsageTrackingOptions>(configuration.GetSection("PlatformUsageTracking"));
        // The section is also bound eagerly here because the channel capacity is needed at
        // registration time. A missing section falls back to default options.
        var options = configuration
                          .GetSection("PlatformUsageTracking")
                          .Get<PlatformUsageTrackingOptions>()
            ?? new PlatformUsageTrackingOptions();

        services.AddSingleton(new PlatformUsageEventChannel(options.ChannelCapacity));
        services.AddSingleton<IPlatformUsageRecorder, PlatformUsageRecorder>();
        services.AddScoped<IUserAuditPublisher, UserAuditPublisher>();
        services.AddHostedService<PlatformUsagePublisherHostedService>();

        return services;
    }
}
