using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using CYVITIX.Services.Messaging.Services.Publishers;

namespace CYVITIX.Services.Messaging.Extensions;

public static class IntegrationPublisherExtensions
{
    /// <summary>
    /// Registers the integration-event publisher with a pass-through guard (publishes every
    /// requested event). Safe default for services that do not maintain a tenant route cache.
    /// </summary>
    public static IServiceCollection AddIntegrationEventPublisher(this IServiceCollection services)
    {
        services.TryAddSingleton<IntegrationPublishGuardOptions>();
        services.TryAddSingleton<IIntegrationEventPublishGuard, AllowAllIntegrationEventPublishGuard>();
        services.TryAddSingleton<IIntegrationBusinessEventPublisher, IntegrationBusinessEventPublisher>();
        return services;
    }

    /// <summary>
    /// Registers the integration-event publisher. When <paramref name="useRouteCacheGuard"/> is
    /// set (telefonyevent), integration events are resolved against tenant route cache keys and
    /// only published for tenants with at least one enabled integration.
    /// </summary>
    public static IServiceCollection AddIntegrationEventPublisher(
        this IServiceCollection services,
        bool useRouteCacheGuard,
        Action<IntegrationPublishGuardOptions>? configureGuard = null)
    {
        if (useRouteCacheGuard)
        {
            var options = new IntegrationPublishGuardOptions();
            configureGuard?.Invoke(options);
            services.TryAddSingleton(options);
            services.TryAddSingleton<IIntegrationEventPublishGuard, RouteCacheIntegrationEventPublishGuard>();
        }

        return services.AddIntegrationEventPublisher();
    }
}
