/*
 * Sends objects to Redis as JSON, either as entries in Redis streams or as messages on pub/sub
 * channels, over a RedisConnectionPool built from configuration or passed in by a subclass. Stream
 * publishing with a consumer group first probes for the group, creates it when Redis answers
 * NOGROUP, and treats a BUSYGROUP reply as a lost race. It then adds the entry. The async stream
 * methods finish by setting the stream key's lifetime through ApplyStreamRetentionAsync. Channel
 * publishing returns a receiver count or 0, while the stream methods report success as a bool.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using StackExchange.Redis;
using StackExchange.Redis.Extensions.Core.Configuration;

namespace CYVITIX.Services.Messaging.Services;

public class RedisMessageClient : IRedisMessageClient
{
    private readonly ILogger<RedisMessageClient> _logger;
    /// <summary>
    /// Read only while building the pool options in the public constructor; nothing after
    /// construction uses it.
    /// </summary>
    private readonly RedisConfiguration _redisConfiguration;
    private readonly RedisConnectionPool _connectionPool;

    public RedisMessageClient(
        IOptions<RedisConfiguration> redisAppSettingsConfig,
        ILoggerFactory loggerFactory,
        ILogger<RedisMessageClient> logger)
    {
        _logger = logger;
        _redisConfiguration = redisAppSettingsConfig.Value;

        // Only the connection string and database index come from configuration; the timeouts,
        // keep-alive, retry count and the 5-second reconnect interval are fixed here.
        var options = new RedisConnectionPoolOptions
        {
            ConnectionString = _redisConfiguration.ConnectionString,
            ConnectTimeout = 5000,
            SyncTimeout = 5000,
            KeepAlive = 180,
            ConnectRetry = 3,
            Database = _redisConfiguration.Database,
            ReconnectRetryPolicy = TimeSpan.FromSeconds(5)
        };

        // Each instance built this way creates its own pool, so two clients do not share
        // connections.
        _connectionPool = new RedisConnectionPool(
            Options.Create(options),
            loggerFactory.CreateLogger<RedisConnectionPool>());
    }

    /// <summary>
    /// Creates a client that publishes through an existing connection pool.
    /// </summary>
    protected RedisMessageClient(RedisConnectionPool connectionPool, ILogger<RedisMessageClient> logger)
    {
        _logger = logger;
        // A fresh default configuration keeps the field non-null; the supplied pool's own settings
        // govern every connection.
        _redisConfiguration = new RedisConfiguration();
        _connectionPool = connectionPool;
    }

    /// <summary>
    /// Both accessors ask the pool on every call, and each publish method fetches its database or
    /// subscriber once at entry.
    /// </summary>
    public ISubscriber GetSubscriber() => _connectionPool.GetSubscriber();
    public IDatabase GetDatabase() => _connectionPool.GetDatabase();

    /// <summary>
    /// This method is deprecated, please use PublishToStreamAsync() instead.
    /// </summary>
    [Obsolete("This method is deprecated, please use PublishToStreamAsync() instead.")]
    public bool PublishToStream<T>(string streamName, string consumerGroupName, T data) where T : class
    {
        var redisDatabase = GetDatabase();

        // The StreamPending result is discarded; the call exists only to provoke a NOGROUP error
        // when the group is missing. Any other server error propagates to the caller.
        try
        {
            // Check if consumer group exists
            redisDatabase.StreamPending(streamName, consumerGroupName);
        }
        catch (RedisServerException ex) when (ex.Message.Contains("NOGROUP"))
        {
            // Group doesn't exist, create it with MKSTREAM to create stream if it doesn't exist
            try
            {
                // NewMessages starts the group after the current last entry, so older entries are
                // never delivered to it, but the entry added below is.
                redisDatabase.StreamCreateConsumerGroup(streamName, consumerGroupName, StreamPosition.NewMessages);
                _logger.LogInformation($"Consumer group '{consumerGroupName}' created for stream '{streamName}'.");
            }
            catch (RedisServerException aex) when (aex.Message.Contains("BUSYGROUP"))
            {
                // Another instance created the group between our StreamPending and StreamCreate.
                _logger.LogDebug(
                    "Consumer group '{ConsumerGroupName}' already exists for stream '{StreamName}' (created by another instance).",
                    consumerGroupName, streamName);
            }
        }

        // Indented output puts line breaks and indentation into the stored value.
        var serializedData = JsonConvert.SerializeObject(data, Formatting.Indented);

        // The entry's single field is named after the consumer group, with the JSON as its value.
        redisDatabase.StreamAdd(streamName, consumerGroupName, serializedData);

        _logger.LogDebug("[{class}] [{function}] Message publish to stream '{streamName}' for type '{type}' : consumerGroupName '{consumerGroupName}'", nameof(RedisMessageClient),
            nameof(PublishToStream), streamName, typeof(T).Name, consumerGroupName);

        // Reaching here means success; failures throw instead. This path sets no expiry or
        // persistence on the stream.
        return true;
    }

    public async Task<bool> PublishToStreamAsync<T>(string streamName, T data) where T : class
    {
        var redisDatabase = GetDatabase();

        try
        {
            var serializedData = JsonConvert.SerializeObject(data, Formatting.Indented);

            // The field name is the fixed string "data", unlike the consumer-group overload, which
            // uses the group name.
            await redisDatabase
                .StreamAddAsync(streamName, "data", serializedData)
                .ConfigureAwait(false);

            // Retention runs after the add, so the lifetime counts from this publish.
            await ApplyStreamRetentionAsync(redisDatabase, streamName).ConfigureAwait(false);

            _logger.LogDebug(
                "[{class}] [{function}] Message published to stream '{streamName}' for type '{type}'",
                nameof(RedisMessageClient),
                nameof(PublishToStreamAsync),
                streamName,
                typeof(T).Name);

            return true;
        }
        catch (Exception ex)
        {
            // Serialization, add and retention failures all land here. A false result can
            // therefore follow a successful add if only the retention step failed.
            _logger.LogError(ex, "Failed to publish message to stream {StreamName}", streamName);

            return false;
        }
    }

    public async Task<bool> PublishToStreamAsync<T>(string streamName, string consumerGroupName, T data)
        where T : class
    {
        var redisDatabase = GetDatabase();

        // Unlike the two-argument overload, there is no outer catch. A non-NOGROUP error here, or
        // a failure in the add or retention below, reaches the caller as an exception.
        try
        {
            // Check if consumer group exists
            redisDatabase.StreamPending(streamName, consumerGroupName);
        }
        catch (RedisServerException ex) when (ex.Message.Contains("NOGROUP"))
        {
            // Group doesn't exist, create it with MKSTREAM to create stream if it doesn't exist
            try
            {
                // If another instance creates the group between the probe and this call, Redis
                // replies BUSYGROUP, which the handler below absorbs.
                await redisDatabase.StreamCreateConsumerGroupAsync(streamName, consumerGroupName,
                        StreamPosition.NewMessages).ConfigureAwait(false);
                _logger.LogInformation($"Consumer group '{consumerGroupName}' created for stream '{streamName}'.");
            }
            catch (RedisServerException aex) when (aex.Message.Contains("BUSYGROUP"))
            {
                // Another instance created the group between our StreamPending and StreamCreate —
                // this is benign, so it is only logged at Debug.
                _logger.LogDebug(
                    "Consumer group '{ConsumerGroupName}' already exists for stream '{StreamName}' (created by another instance).",
                    consumerGroupName, streamName);
            }
        }

        var serializedData = JsonConvert.SerializeObject(data, Formatting.Indented);

        await redisDatabase
            .StreamAddAsync(streamName, consumerGroupName, serializedData)
            .ConfigureAwait(false);

        await ApplyStreamRetentionAsync(redisDatabase, streamName).ConfigureAwait(false);

        _logger.LogInformation("[{class}] [{function}] Message publish to stream '{streamName}' for type '{type}' : consumerGroupName '{consumerGroupName}'", nameof(RedisMessageClient),
            nameof(PublishToStreamAsync), streamName, typeof(T).Name, consumerGroupName);

        // Returns true whenever it returns at all.
        return true;
    }

    public long? Publish<T>(string channel, T data) where T : class
    {
        long? publishOutput;

        try
        {
            // When GetSubscriber yields null, the null-conditional call leaves the result null
            // rather than throwing.
            publishOutput = GetSubscriber()
                ?.Publish(channel, JsonConvert.SerializeObject(data, Formatting.Indented));

            _logger.LogDebug("[{class}] [{function}] Number of clients that received the message from channel '{channel}' for type '{type}' : '{count}'", nameof(RedisMessageClient),
                nameof(Publish), channel, typeof(T).Name, publishOutput);

            return publishOutput;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[{class}] [{function}] Failed to publish message to channel '{channel}' for type '{type}'", nameof(RedisMessageClient),
                nameof(Publish), channel, typeof(T).Name);

            // A failure returns 0, the same value as a successful publish that no subscriber
            // received.
            return 0L;
        }
    }

    public Task<long> PublishAsync<T>(string channel, T data) where T : class
    {
        try
        {
            // With FireAndForget, StackExchange.Redis does not wait for the server reply, so the
            // task carries a default 0 rather than the real receiver count.
            var publishAsyncOutput =
                GetSubscriber()?.PublishAsync(channel, JsonConvert.SerializeObject(data, Formatting.Indented), CommandFlags.FireAndForget);

            _logger.LogDebug("[{class}] [{function}] Number of clients that received the message from channel '{channel}' for type '{type}' : '{count}'", nameof(RedisMessageClient),
                nameof(PublishAsync), channel, typeof(T).Name, publishAsyncOutput);

            return publishAsyncOutput;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[{class}] [{function}] Failed to publish message to channel '{channel}' for type '{type}'",
                nameof(RedisMessageClient), nameof(PublishAsync), channel, typeof(T).Name);

            // Only exceptions raised while issuing the command are caught here; a faulted task
            // would be returned unobserved by this method.
            return Task.FromResult(0L);
        }
    }


    /// <summary>
    /// The whole sequence is serialized as one JSON array and sent as a single message, not one
    /// message per item.
    /// </summary>
    public Task<long> Publish<T>(string channel, IEnumerable<T> data) where T : class
    {
        try
        {
            // Same fire-and-forget behavior as PublishAsync, so the returned count is not the
            // receiver count.
            var publishAsyncOutput =
                GetSubscriber()?.PublishAsync(channel, JsonConvert.SerializeObject(data, Formatting.Indented), CommandFlags.FireAndForget);

            _logger.LogDebug("[{class}] [{function}] Number of clients that received the message from channel '{channel}' for type '{type}' : '{count}'", nameof(RedisMessageClient),
                nameof(Publish), channel, typeof(T).Name, publishAsyncOutput);

            return publishAsyncOutput;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[{class}] [{function}] Failed to publish message to channel '{channel}' for type 'IEnumerable<{type}>'",
                nameof(RedisMessageClient), nameof(Publish), channel, typeof(T).Name);

            return Task.FromResult(0L);
        }
    }

    /// <summary>
    /// Persistent work queue streams have any expiry removed on every publish.
    /// All other streams are set to expire 12 hours after the latest publish.
    /// </summary>
    private static async Task ApplyStreamRetentionAsync(IDatabase db, string streamName)
    {
        // For a persistent work queue, KeyPersist removes any time-to-live, so the stream stays
        // even if it was earlier set to expire.
        if (Constants.StreamNames.IsPersistentWorkQueue(streamName))
        {
            await db.KeyPersistAsync(streamName).ConfigureAwait(false);
            return;
        }

        // Each publish resets the timer. A stream published to at one time and again 3 hours later
        // expires 12 hours after the second publish, 15 hours after the first.
        await db.KeyExpireAsync(streamName, TimeSpan.FromHours(12)).ConfigureAwait(false);
    }
}
