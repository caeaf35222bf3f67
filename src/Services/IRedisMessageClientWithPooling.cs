using StackExchange.Redis;

namespace CYVITIX.Services.Messaging.Services;

/// <summary>
/// Redis message client with connection pooling support
/// Extends the base IRedisMessageClient interface with direct Redis command access
/// </summary>
public interface IRedisMessageClientWithPooling : IRedisMessageClient
{
    /// <summary>
    /// Gets whether the connection is available for use
    /// </summary>
    /// <returns>True if connected and available, false otherwise</returns>
    bool IsConnected();

    /// <summary>
    /// Gets Redis server performance counters
    /// </summary>
    /// <returns>Server counters from the primary Redis instance</returns>
    ServerCounters GetServerCounters();

    /// <summary>
    /// Gets the Redis connection multiplexer
    /// </summary>
    /// <returns>ConnectionMultiplexer instance</returns>
    ConnectionMultiplexer GetConnectionMultiplexer();

    /// <summary>
    /// Sets a key-value pair with optional expiration
    /// </summary>
    /// <typeparam name="T">Type of the value to cache</typeparam>
    /// <param name="key">Cache key</param>
    /// <param name="value">Value to cache</param>
    /// <param name="expiry">Optional expiration time</param>
    /// <param name="cancellationToken">Cancellation token to stop the operation</param>
    /// <returns>True if the value was cached successfully</returns>
    Task<bool> SetAsync<T>(string key, T value, TimeSpan? expiry = null, CancellationToken cancellationToken = default) where T : class;

    /// <summary>
    /// Gets a cached value by key from the distributed Redis cache
    /// </summary>
    /// <typeparam name="T">Type of the cached value</typeparam>
    /// <param name="key">Cache key</param>
    /// <param name="cancellationToken">Cancellation token to stop the operation</param>
    /// <returns>Cached value or null if not found</returns>
    Task<T?> GetAsync<T>(string key, CancellationToken cancellationToken = default) where T : class;

    /// <summary>
    /// Deletes a cached value by key from the distributed Redis cache
    /// </summary>
    /// <param name="key">Cache key to delete</param>
    /// <param name="cancellationToken">Cancellation token to stop the operation</param>
    /// <returns>True if the value was deleted, false if not found</returns>
    Task<bool> DelAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Adds a member to a set
    /// </summary>
    /// <param name="key">The set key</param>
    /// <param name="member">The member to add</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if added, false if already exists</returns>
    Task<bool> SAddAsync(string key, string member, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes a member from a set
    /// </summary>
    /// <param name="key">The set key</param>
    /// <param name="member">The member to remove</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if removed, false if not found</returns>
    Task<bool> SRemAsync(string key, string member, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets all members of a set
    /// </summary>
    /// <typeparam name="T">The type to deserialize members to</typeparam>
    /// <param name="key">The set key</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>The set members</returns>
    Task<IEnumerable<T>> SMembersAsync<T>(string key, CancellationToken cancellationToken = default) where T : class;

    /// <summary>
    /// Sets an expiration time on a key
    /// </summary>
    /// <param name="key">The key</param>
    /// <param name="expiry">The expiration time</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if expiration was set successfully</returns>
    Task<bool> ExpireAsync(string key, TimeSpan expiry, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets all keys matching a pattern
    /// </summary>
    /// <param name="pattern">The pattern to match (e.g., "user:*" or "cache:*")</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Collection of matching keys</returns>
    Task<IEnumerable<string>> KeysAsync(string pattern, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a consumer group for a stream if it doesn't exist
    /// </summary>
    /// <param name="streamName">The stream name</param>
    /// <param name="consumerGroup">The consumer group name</param>
    /// <param name="cancellationToken">Cancellation token to stop the operation</param>
    /// <returns>True if consumer group was created or already exists, false if error occurred</returns>
    Task<bool> CreateConsumerGroupAsync(string streamName, string consumerGroup, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads messages from a Redis stream using a consumer group
    /// </summary>
    /// <param name="streamName">The stream name</param>
    /// <param name="consumerGroup">The consumer group name</param>
    /// <param name="consumerName">The consumer name within the group</param>
    /// <param name="count">Maximum number of messages to read</param>
    /// <param name="blockMilliseconds">Maximum time to wait for messages in milliseconds</param>
    /// <param name="cancellationToken">Cancellation token to stop the operation</param>
    /// <returns>Array of stream entries</returns>
    Task<StreamEntry[]> ReadFromStreamAsync(string streamName, string consumerGroup, string consumerName, int count = 10, int blockMilliseconds = 5000, CancellationToken cancellationToken = default);

    /// <summary>
    /// Acknowledges processed messages
    /// </summary>
    /// <param name="streamName">The stream name</param>
    /// <param name="groupName">The consumer group name</param>
    /// <param name="messageIds">Array of message IDs to acknowledge</param>
    /// <returns>Number of acknowledged messages</returns>
    Task<long> AcknowledgeStreamMessagesAsync(string streamName, string groupName, params string[] messageIds);

    /// <summary>
    /// Checks connection health and attempts reconnection if needed
    /// </summary>
    /// <returns>True if connection is healthy, false otherwise</returns>
    Task<bool> IsConnectionHealthyAsync();

    /// <summary>
    /// Reads messages from a Redis stream using consumer groups (for consumers)
    /// </summary>
    /// <param name="streamName">Name of the stream to read from</param>
    /// <param name="consumerGroup">Consumer group name</param>
    /// <param name="consumerName">Consumer name within the group</param>
    /// <param name="count">Maximum number of messages to read</param>
    /// <param name="cancellationToken">Cancellation token to stop the operation</param>
    /// <returns>Collection of stream messages</returns>
    Task<IEnumerable<StreamMessageResult>> ReadStreamMessagesAsync(string streamName, string consumerGroup, string consumerName, int count = 10, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deserializes a Redis stream message to the specified type
    /// </summary>
    /// <typeparam name="T">The type to deserialize to</typeparam>
    /// <param name="message">The Redis stream entry to deserialize</param>
    /// <param name="cancellationToken">Cancellation token to stop the operation</param>
    /// <returns>The deserialized message object</returns>
    Task<T> DeserializeMessageAsync<T>(StreamEntry message, CancellationToken cancellationToken = default) where T : class;

    /// <summary>
    /// Acknowledges a Redis stream message (for consumers)
    /// </summary>
    /// <param name="streamName">Name of the stream</param>
    /// <param name="consumerGroup">Consumer group name</param>
    /// <param name="messageId">ID of the message to acknowledge</param>
    /// <param name="cancellationToken">Cancellation token to stop the operation</param>
    /// <returns>True if message was acknowledged successfully</returns>
    Task<bool> AcknowledgeMessageAsync(string streamName, string consumerGroup, string messageId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Publishes an object to a Redis stream for general purpose streaming using serialized payloads
    /// </summary>
    /// <typeparam name="T">The type of data to publish</typeparam>
    /// <param name="streamName">The name of the stream</param>
    /// <param name="data">The data to publish</param>
    /// <param name="cancellationToken">Cancellation token to stop the operation</param>
    /// <returns>True if the message was published successfully</returns>
    Task<bool> PublishToStreamAsync<T>(string streamName, T data, CancellationToken cancellationToken = default) where T : class;

    /// <summary>
    /// Publishes an object to a Redis stream using serialized payloads (for publishers/producers)
    /// </summary>
    /// <typeparam name="T">The type of data to publish</typeparam>
    /// <param name="streamName">The name of the stream</param>
    /// <param name="consumerGroup">The consumer group name</param>
    /// <param name="data">The data to publish</param>
    /// <param name="cancellationToken">Cancellation token to stop the operation</param>
    /// <returns>True if the message was published successfully</returns>
    Task<bool> PublishToStreamAsync<T>(string streamName, string consumerGroup, T data, CancellationToken cancellationToken = default) where T : class;

    /// <summary>
    /// Gets sorted set members by score range
    /// </summary>
    /// <param name="key">The sorted set key</param>
    /// <param name="start">Minimum score (inclusive)</param>
    /// <param name="stop">Maximum score (inclusive)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>The sorted set entries within the specified score range</returns>
    Task<IEnumerable<SortedSetEntry>> GetSortedSetRangeByScoreAsync(string key, double start = double.NegativeInfinity, double stop = double.PositiveInfinity, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes a specific value from a sorted set
    /// </summary>
    /// <param name="key">The sorted set key</param>
    /// <param name="value">The value to remove</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if value was removed, false otherwise</returns>
    Task<bool> RemoveFromSortedSetAsync(string key, string value, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reclaims stuck messages from dead/crashed consumers
    /// </summary>
    /// <param name="streamName">Name of the stream</param>
    /// <param name="groupName">Consumer group name</param>
    /// <param name="currentConsumer">Current consumer claiming the messages</param>
    /// <param name="minIdleTimeMs">Minimum idle time (ms) before claiming</param>
    /// <param name="maxCount">Maximum number of messages to claim</param>
    /// <param name="cancellationToken">Cancellation token to stop the operation</param>
    /// <returns>List of reclaimed stream entries</returns>
    Task<List<StreamEntry>> ReclaimStuckMessagesAsync(
        string streamName,
        string groupName,
        string currentConsumer,
        int minIdleTimeMs = 60000,
        int maxCount = 10,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Trims old acknowledged messages from stream
    /// </summary>
    /// <param name="streamName">Name of the stream</param>
    /// <param name="maxStreamLength">Maximum stream length to maintain</param>
    /// <param name="trimToLength">Target length after trimming</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if cleanup was performed, false otherwise</returns>
    Task<bool> CleanupOldAcknowledgedMessagesAsync(
        string streamName,
        int maxStreamLength = 500,
        int trimToLength = 250,
        CancellationToken cancellationToken = default);
}
