/*
 * Registers delegate accessors with dependency injection that build Azure queue or topic clients
 * on demand. Callers pass the configuration, the entity name and a logger each time they call an
 * accessor.
 */
using Microsoft.Extensions.Logging;
using CYVITIX.Services.Messaging.Models;
using Microsoft.Extensions.DependencyInjection;

namespace CYVITIX.Services.Messaging.Services;

public static class MessageClientFactory
{
    public static void ConfigureMessagingClient(this IServiceCollection services)
    {
        // The method group itself is the singleton instance, so each call through the accessor
        // still creates a new client.
        services.AddSingleton<QueueMessageServiceAccessor>(GetQueueMessageClient);
        services.AddSingleton<TopicMessageServiceAccessor>(GetTopicMessageClient);
    }

    public static IMessageClient GetQueueMessageClient(ServiceBusConfiguration serviceBusConfigurations,
        string queueName, ILogger logger)
    {
        return new AzureQueueMessageClient(serviceBusConfigurations, queueName, logger);
    }

    public static IMessageClient GetTopicMessageClient(ServiceBusConfiguration serviceBusConfigurations,
        string topicName, ILogger logger, string? subscriptionName = null)
    {
        return new AzureTopicMessageClient(serviceBusConfigurations, topicName, logger, subscriptionName);
    }
}
