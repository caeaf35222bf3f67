using Microsoft.Extensions.DependencyInjection;
using CYVITIX.Service.Base.Events;
using CYVITIX.Services.Messaging.Services.Publishers;

namespace CYVITIX.Services.Messaging.Extensions;

/// <summary>
/// Extension methods for registering call flow event publishers
/// </summary>
public static class EventPublisherExtensions
{
    /// <summary>
    /// Registers all call flow event publishers to the service collection
    /// Call this in your IServiceCollection extension method or Startup.cs
    /// </summary>
    public static IServiceCollection AddCallFlowEventPublishers(this IServiceCollection services)
    {
        services.AddScoped<ICallEventPublisher, RedisCallEventPublisher>();
        services.AddScoped<IBookmarkEventPublisher, RedisBookmarkEventPublisher>();
        return services;
    }

    /// <summary>
    /// Registers only the call event publisher
    /// </summary>
    public static IServiceCollection AddCallEventPublisher(this IServiceCollection services)
    {
        services.AddScoped<ICallEventPublisher, RedisCallEventPublisher>();
        return services;
    }

    /// <summary>
    /// Registers only the bookmark event publisher
    /// </summary>
    public static IServiceCollection AddBookmarkEventPublisher(this IServiceCollection services)
    {
        services.AddScoped<IBookmarkEventPublisher, RedisBookmarkEventPublisher>();
        return services;
    }
}
