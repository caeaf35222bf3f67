/*
 * Wraps one Service Bus topic behind IMessageClient. A TopicClient handles sending, while reading
 * needs a subscription name. With that name, the constructor also creates a SubscriptionClient for
 * the handler pump and a peek-lock MessageReceiver on the subscription path. Without it, Subscribe
 * registers nothing and both receive methods return default or an empty sequence. Messages are
 * serialized to compact JSON and keyed by the item's Id. Received messages are completed by lock
 * token before their bodies are deserialized. EnsureCreatedAsync creates the topic first, then the
 * subscription that depends on it.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using CYVITIX.Services.Messaging.Models;
using Microsoft.Azure.ServiceBus;
using Microsoft.Azure.ServiceBus.Core;

namespace CYVITIX.Services.Messaging.Services;

public class AzureTopicMessageClient : IAsyncDisposable, IMessageClient
{
    private readonly ServiceBusConfiguration _serviceBusConfiguration;
    /// <summary>
    /// Stays null unless a non-empty subscription name was given; every read path checks it.
    /// </summary>
    private readonly SubscriptionClient? _subscriptionClient;
    /// <summary>
    /// Set together with _subscriptionClient under the same condition.
    /// </summary>
    private readonly MessageReceiver? _messageReceiver;
    private readonly TopicClient _topicClient;
    private readonly ILogger _logger;
    private static readonly string ContentType = "application/json";
    private static readonly TimeSpan ReceiveOperationTimeout = TimeSpan.FromSeconds(10);
    private static readonly JsonSerializerOptions JsonSerializerOptions = new() { WriteIndented = false };

    public AzureTopicMessageClient(ServiceBusConfiguration serviceBusConfigurations, string topicName,
        ILogger logger, string? subscriptionName = null)
    {
        _serviceBusConfiguration = serviceBusConfigurations;
        _logger = logger;
        _topicClient = new TopicClient(_serviceBusConfiguration.ConnectionString, topicName);

        if (!string.IsNullOrEmpty(subscriptionName))
        {
            _subscriptionClient = new SubscriptionClient(_serviceBusConfiguration.ConnectionString, topicName, subscriptionName);
            // Builds the entity path of the subscription under its topic, for example topic
            // "orders" and subscription "billing" give "orders/Subscriptions/billing".
            var messagePath = EntityNameHelper.FormatSubscriptionPath(topicName, subscriptionName);
            // In PeekLock mode a received message is only locked. It stays on the subscription
            // until CompleteAsync is called with its lock token, and it becomes receivable again
            // if the lock expires first.
            _messageReceiver = new MessageReceiver(
                _serviceBusConfiguration.ConnectionString,
                messagePath,
                ReceiveMode.PeekLock);
        }
    }

    /// <summary>
    /// Closes the topic client first, then whichever subscription-side clients exist, skipping the
    /// ones left null.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _topicClient.CloseAsync().ConfigureAwait(continueOnCapturedContext: false);
        if (_messageReceiver != null)
        {
            await _messageReceiver.CloseAsync().ConfigureAwait(continueOnCapturedContext: false);
        }

        if (_subscriptionClient != null)
        {
            await _subscriptionClient.CloseAsync().ConfigureAwait(continueOnCapturedContext: false);
        }
    }

    public async Task EnsureCreatedAsync()
    {
        var adminClient = new Azure.Messaging.ServiceBus.Administration.ServiceBusAdministrationClient(_serviceBusConfiguration.ConnectionString);
        // Creates the topic only when missing. Partitioning is set only on a topic created here.
        if (!await adminClient.TopicExistsAsync(_topicClient.TopicName).ConfigureAwait(false))
        {
            var topicDescription = new Azure.Messaging.ServiceBus.Administration.CreateTopicOptions(_topicClient.TopicName)
            {
                Status = Azure.Messaging.ServiceBus.Administration.EntityStatus.Active,
                EnablePartitioning = true,
            };

            await adminClient.CreateTopicAsync(topicDescription).ConfigureAwait(false);
        }

        // The subscription is created after the topic because it cannot exist without it. A client
        // built without a subscription name creates only the topic.
        if (_subscriptionClient != null)
        {
            if (!await adminClient.SubscriptionExistsAsync(_topicClient.TopicName, _subscriptionClient.SubscriptionName).ConfigureAwait(false))
            {
                var subscriptionDescription = new Azure.Messaging.ServiceBus.Administration.CreateSubscriptionOptions(_topicClient.TopicName, _subscriptionClient.SubscriptionName)
                {
                    Status = Azure.Messaging.ServiceBus.Administration.EntityStatus.Active
                };

                await adminClient.CreateSubscriptionAsync(subscriptionDescription).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Deleting a topic in Service Bus also removes its subscriptions.
    /// </summary>
    public async Task TopicDeleteAsync()
    {
        var adminClient = new Azure.Messaging.ServiceBus.Administration.ServiceBusAdministrationClient(_serviceBusConfiguration.ConnectionString);
        if (await adminClient.TopicExistsAsync(_topicClient.TopicName).ConfigureAwait(false))
        {
            await adminClient.DeleteTopicAsync(_topicClient.TopicName).ConfigureAwait(false);
        }
    }

    public async Task SendMessageAsync<T>(T item) where T : class, IMessage
    {
        try
        {
            _logger.LogInformation("Preparing to add message to topic.", item);
            // Serializes using the generic type T in compact form; the item's Id becomes the
            // MessageId.
            byte[] data = JsonSerializer.SerializeToUtf8Bytes(item, JsonSerializerOptions);
            Message message = new(data) { MessageId = item.Id, ContentType = ContentType };
            await _topicClient.SendAsync(message).ConfigureAwait(false);
            _logger.LogInformation("Message successfully added to queue.", item);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.Demystify(), "Exception occured trying to add a message to topic.");
            // Rethrows the same exception after logging, so the caller's task faults with the
            // original error.
            throw;
        }
    }

    public async Task SendMessagesAsync<T>(IEnumerable<T> items) where T : class, IMessage
    {
        try
        {
            _logger.LogInformation("Preparing to add messages to topic.", items);
            // Any and Select each enumerate the items, so a lazy source runs twice. An empty
            // sequence skips the send but still logs success.
            if (items.Any())
            {
                Message[] messages = items.Select(item =>
                {
                    byte[] data = JsonSerializer.SerializeToUtf8Bytes(item, JsonSerializerOptions);
                    return new Message(data) { MessageId = item.Id, ContentType = ContentType };
                }).ToArray();

                // All messages are built before this single batched send call.
                await _topicClient.SendAsync(messages).ConfigureAwait(false);
            }

            _logger.LogInformation("Messages successfully added to topic.", items);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.Demystify(), "Exception occured trying to add a messages to topic.");
            throw;
        }
    }

    public async Task SendScheduleMessageAsync<T>(T item, DateTime scheduleTime) where T : class, IMessage
    {
        try
        {
            _logger.LogInformation("Preparing to add message to scheduled message topic.", item);
            byte[] data = JsonSerializer.SerializeToUtf8Bytes(item, JsonSerializerOptions);
            Message message = new(data) { MessageId = item.Id, ContentType = ContentType };
            // DateTime converts to DateTimeOffset by its Kind. Utc keeps a zero offset, while
            // Local or Unspecified values take the local machine offset.
            await _topicClient.ScheduleMessageAsync(message, scheduleTime).ConfigureAwait(false);
            _logger.LogInformation("Scheduled Message successfully added to topic.", item);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.Demystify(), "Exception occured trying to add a Scheduled message to topic.");
            throw;
        }
    }

    public void Subscribe<T>(Func<T, CancellationToken, Task> handler, Func<Exception, Task> exceptionHandler)
        where T : class, IMessage
    {
        // Without a subscription there is nothing to pump from, so the call returns without
        // registering and without error.
        if (_subscriptionClient != null)
        {
            _subscriptionClient.RegisterMessageHandler(
                (message, cancellationToken) =>
                {
                    var item = JsonSerializer.Deserialize<T>(message.Body);
                    return handler(item!, cancellationToken);
                },
                exceptionReceived => exceptionHandler.Invoke(exceptionReceived.Exception)
            );
        }
    }

    public async Task<T?> ReceiveAsync<T>()
    {
        // No receiver exists without a subscription name, so the result is default: null for
        // reference types.
        if (_messageReceiver == null)
        {
            return default;
        }

        var message = await _messageReceiver.ReceiveAsync(ReceiveOperationTimeout).ConfigureAwait(false);
        if (message != null)
        {
            // Completes the message right after receiving it, before the body is checked or
            // deserialized. The message is removed from the subscription even if its body is empty
            // or fails to parse.
            await _messageReceiver.CompleteAsync(message.SystemProperties.LockToken).ConfigureAwait(false);
        }

        // Covers both the timeout case, where message is null, and an empty body.
        if (message?.Body == null || message.Body.Length == 0)
        {
            return default;
        }

        return JsonSerializer.Deserialize<T>(message.Body);
    }

    public async Task<IEnumerable<T?>> ReceiveAsync<T>(int maxMessageCount)
    {
        if (_messageReceiver == null)
        {
            // Same no-subscription fallback as the single receive, returning an empty sequence.
            return Array.Empty<T>();
        }

        var messages = await _messageReceiver.ReceiveAsync(maxMessageCount, ReceiveOperationTimeout).ConfigureAwait(false);
        if (messages == null || !messages.Any())
        {
            return Array.Empty<T>();
        }

        // Completes every received lock token in one call before returning. The returned
        // projection is lazy, so deserialization happens only later, when the caller enumerates
        // it.
        await _messageReceiver.CompleteAsync(messages.Select(m => m.SystemProperties.LockToken)).ConfigureAwait(false);
        return messages.Select(m =>
        {
            if (m.Body == null || m.Body.Length == 0)
            {
                return default;
            }
            return JsonSerializer.Deserialize<T>(m.Body);
        });
    }
}
