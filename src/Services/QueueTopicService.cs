/*
 * Delegate type with the same signature as GetTopicMessageClient, so it can be registered and
 * injected.
 */
using Microsoft.Extensions.Logging;
using CYVITIX.Services.Messaging.Models;

namespace CYVITIX.Services.Messaging.Services;

public delegate IMessageClient TopicMessageServiceAccessor(ServiceBusConfiguration serviceBusConfigurations,
    string topicName, ILogger logger, string? subscriptionName = null);
