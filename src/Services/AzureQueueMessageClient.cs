/*
 * Wraps one Service Bus queue behind IMessageClient. The constructor opens a QueueClient for
 * sending and handler registration, plus a MessageReceiver on that client's connection and path
 * for pulling messages. Outgoing items become compact UTF-8 JSON messages whose MessageId is the
 * item's Id. Incoming bodies are deserialized back into the requested type. EnsureCreatedAsync and
 * QueueDeleteAsync build a separate administration client from the same connection string, and
 * DisposeAsync closes both messaging clients.
 */
using System.Text.Json;
using Microsoft.Azure.ServiceBus;
using Microsoft.Azure.ServiceBus.Core;
using Microsoft.Extensions.Logging;
using CYVITIX.Services.Messaging.Models;

namespace CYVITIX.Services.Messaging.Services;

/// <summary>
/// Factory signature that yields an IMessageClient for a queue name, configuration and logger; its
/// parameters match the AzureQueueMessageClient constructor.
/// </summary>
public delegate IMessageClient QueueMessageServiceAccessor(ServiceBusConfiguration serviceBusConfigurations,
    string queueName, ILogger logger);

public class AzureQueueMessageClient : IAsyncDisposable, IMessageClient
{
    private readonly ServiceBusConfiguration _serviceBusConfiguration;
    private readonly MessageReceiver _messageReceiver;
    private readonly QueueClient _queueClient;
    private readonly ILogger _logger;
    private static readonly string ContentType = "application/json";
    /// <summary>
    /// Upper bound for each pull. When nothing arrives within 10 seconds, the receiver returns null
    /// or an empty batch instead of waiting forever.
    /// </summary>
    private static readonly TimeSpan ReceiveOperationTimeout = TimeSpan.FromSeconds(10);
    private static readonly JsonSerializerOptions JsonSerializerOptions = new() { WriteIndented = false };

    public AzureQueueMessageClient(ServiceBusConfiguration serviceBusConfigurations, string queueName, ILogger logger)
    {
        _serviceBusConfiguration = serviceBusConfigurations;
        _logger = logger;

        _queueClient = new QueueClient(_serviceBusConfiguration.ConnectionString, queueName);
        // Shares the queue client's connection and path, so both objects address the same queue.
        // In ReceiveAndDelete mode a message leaves the queue as soon as it is handed over, so the
        // receive methods never complete or abandon anything.
        _messageReceiver = new MessageReceiver(
            _queueClient.ServiceBusConnection,
            _queueClient.Path,
            ReceiveMode.ReceiveAndDelete
        );

        _logger.LogInformation("Created MessageService for " + queueName);
    }

    public virtual async ValueTask DisposeAsync()
    {
        await _queueClient.CloseAsync().ConfigureAwait(continueOnCapturedContext: false);
        await _messageReceiver.CloseAsync().ConfigureAwait(continueOnCapturedContext: false);
    }

    public async Task EnsureCreatedAsync()
    {
        var adminClient = new Azure.Messaging.ServiceBus.Administration.ServiceBusAdministrationClient(_serviceBusConfiguration.ConnectionString);
        // Creates the queue only when it is absent, so repeated calls change nothing. Partitioning
        // applies only to a queue created here; an existing queue keeps its settings.
        if (!await adminClient.QueueExistsAsync(_queueClient.QueueName).ConfigureAwait(false))
        {
            var queueDescription = new Azure.Messaging.ServiceBus.Administration.CreateQueueOptions(_queueClient.QueueName)
            {
                Status = Azure.Messaging.ServiceBus.Administration.EntityStatus.Active, EnablePartitioning = true
            };

            await adminClient.CreateQueueAsync(queueDescription).ConfigureAwait(false);
        }
    }

    public async Task QueueDeleteAsync()
    {
        var adminClient = new Azure.Messaging.ServiceBus.Administration.ServiceBusAdministrationClient(_serviceBusConfiguration.ConnectionString);
        if (await adminClient.QueueExistsAsync(_queueClient.QueueName).ConfigureAwait(false))
        {
            await adminClient.DeleteQueueAsync(_queueClient.QueueName).ConfigureAwait(false);
        }
    }

   
    public async Task SendMessageAsync<T>(T item) where T : class, IMessage
    {
        try
        {
            _logger.LogInformation("Preparing to add message to queue.", item);
            // Serializes using the generic type T, so only the members of T are written. No
            // indentation is added.
            byte[] data = JsonSerializer.SerializeToUtf8Bytes(item, JsonSerializerOptions);

            Message message = new(data) { MessageId = item.Id, ContentType = ContentType };
            await _queueClient.SendAsync(message).ConfigureAwait(false);
            _logger.LogInformation("Message successfully added to queue.", item);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.Demystify(), "Exception occured trying to add a message to queue.");
            // A bare throw keeps the original stack trace, so callers still see the failure after
            // it is logged.
            throw;
        }
    }

    public async Task SendMessagesAsync<T>(IEnumerable<T> items) where T : class, IMessage
    {
        try
        {
            _logger.LogInformation("Preparing to add messages to queue.", items);
            // The sequence is enumerated here and again by Select, so a lazy source runs twice. An
            // empty sequence sends nothing but still logs success.
            if (items.Any())
            {
                Message[] messages = items.Select(item =>
                {
                    byte[] data = JsonSerializer.SerializeToUtf8Bytes(item, JsonSerializerOptions);
                    return new Message(data) { MessageId = item.Id, ContentType = ContentType };
                }).ToArray();

                // ToArray builds every message first, then the whole batch goes out in a single
                // send call.
                await _queueClient.SendAsync(messages).ConfigureAwait(false);
            }

            _logger.LogInformation("Messages successfully added to queue.", items);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.Demystify(), "Exception occured trying to add a messages to queue.");
            throw;
        }
    }

    public async Task SendScheduleMessageAsync<T>(T item, DateTime scheduleTime) where T : class, IMessage
    {
        try
        {
            _logger.LogInformation("Preparing to add message to scheduled message queue.", item);
            byte[] data = JsonSerializer.SerializeToUtf8Bytes(item, JsonSerializerOptions);
            Message message = new(data) { MessageId = item.Id, ContentType = ContentType };
            // The DateTime converts implicitly to DateTimeOffset according to its Kind. A Utc
            // value of 12:00 becomes 12:00 +00:00, while a Local or Unspecified value takes the
            // machine's local offset.
            await _queueClient.ScheduleMessageAsync(message, scheduleTime).ConfigureAwait(false);
            _logger.LogInformation("Scheduled Message successfully added to queue.", item);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.Demystify(), "Exception occured trying to add a Scheduled message to queue.");
            throw;
        }
    }

    public void Subscribe<T>(Func<T, CancellationToken, Task> handler, Func<Exception, Task> exceptionHandler)
        where T : class, IMessage
    {
        // Starts the client's message pump. Each message body is deserialized as T and passed to
        // the handler, which may get null when the body is JSON null. Pump errors reach
        // exceptionHandler as the bare Exception.
        _queueClient.RegisterMessageHandler(
            (message, cancellationToken) =>
            {
                T? item = JsonSerializer.Deserialize<T>(message.Body);
                return handler(item!, cancellationToken);
            },
            exceptionReceived => exceptionHandler.Invoke(exceptionReceived.Exception)
        );
    }

    public async Task<T?> ReceiveAsync<T>()
    {
        var message = await _messageReceiver.ReceiveAsync(ReceiveOperationTimeout).ConfigureAwait(false);
        // A null message means the timeout passed with nothing to read. Both that case and an
        // empty body return default: null for reference types, zero for value types.
        if (message?.Body == null || message.Body.Length == 0)
        {
            return default;
        }

        return JsonSerializer.Deserialize<T>(message.Body);
    }

    public async Task<IEnumerable<T?>> ReceiveAsync<T>(int maxMessageCount)
    {
        // May return fewer than maxMessageCount messages, or none once the timeout expires.
        var messages = await _messageReceiver.ReceiveAsync(maxMessageCount, ReceiveOperationTimeout).ConfigureAwait(false);
        if (messages == null || !messages.Any())
        {
            return Array.Empty<T>();
        }

        // Select is lazy. Bodies are deserialized only when the caller enumerates, and again on
        // each further enumeration.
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
