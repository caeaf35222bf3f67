/*
 * Adds cache strings, sets, sorted sets, key scans and consumer-group stream commands on top of
 * the base message client, sending each command to the database from the inherited GetDatabase.
 * Connection state, counters, the multiplexer and the server used for key scans come straight from
 * the pool. Most operations catch exceptions, log them and return false, null, 0 or an empty
 * collection, so callers see a failure as an empty or negative result. Stream work runs in order:
 * create the group, publish, read as a named consumer, deserialize, then acknowledge by id.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using StackExchange.Redis;
using CYVITIX.Services.Messaging.Constants;

namespace CYVITIX.Services.Messaging.Services;

/// <summary>
/// Redis message client that works through the shared <see cref="RedisConnectionPool"/>
/// and adds direct access to cache, set, sorted set and consumer group stream commands.
/// </summary>
public class RedisMessageClientWithPooling : RedisMessageClient, IRedisMessageClientWithPooling
{
    /// <summary>
    /// Gap between repeated non-blocking reads in ReadFromStreamAsync; the last wait is cut down to
    /// whatever time remains before the deadline.
    /// </summary>
    private static readonly TimeSpan ReadPollInterval = TimeSpan.FromMilliseconds(100);

    private readonly ILogger<RedisMessageClientWithPooling> _logger;
    /// <summary>
    /// Kept alongside the base class's copy for calls that need the pool itself: status, counters,
    /// the multiplexer and the server that key scans run against.
    /// </summary>
    private readonly RedisConnectionPool _connectionPool;

    /// <summary>
    /// Creates a client on the connection pool registered by <c>AddRedisConnectionPooling</c>.
    /// </summary>
    public RedisMessageClientWithPooling(RedisConnectionPool connectionPool, ILoggerFactory loggerFactory)
        : base(connectionPool, loggerFactory.CreateLogger<RedisMessageClient>())
    {
        _connectionPool = connectionPool;
        // A separate logger category, so entries from this class are distinguished from the base
        // client's.
        _logger = loggerFactory.CreateLogger<RedisMessageClientWithPooling>();
    }

    /// <inheritdoc />
    public bool IsConnected() => _connectionPool.IsConnected();

    /// <inheritdoc />
    public ServerCounters GetServerCounters() => _connectionPool.GetServerCounters()!;

    /// <inheritdoc />
    public ConnectionMultiplexer GetConnectionMultiplexer() => _connectionPool.GetConnection();

    /// <inheritdoc />
    public async Task<bool> SetAsync<T>(string key, T value, TimeSpan? expiry = null, CancellationToken cancellationToken = default) where T : class
    {
        try
        {
            // The value is stored as JSON text; with a null expiry the key gets no time to live.
            var serializedValue = JsonConvert.SerializeObject(value);
            return await GetDatabase().StringSetAsync(key, serializedValue, expiry).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to set key {Key}", key);
            return false;
        }
    }

    /// <inheritdoc />
    public async Task<T?> GetAsync<T>(string key, CancellationToken cancellationToken = default) where T : class
    {
        try
        {
            var value = await GetDatabase().StringGetAsync(key).ConfigureAwait(false);
            // A missing key or an empty stored string gives null without attempting to parse it.
            return value.IsNullOrEmpty ? null : JsonConvert.DeserializeObject<T>(value.ToString());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get key {Key}", key);
            return null;
        }
    }

    /// <inheritdoc />
    public async Task<bool> DelAsync(string key, CancellationToken cancellationToken = default)
    {
        try
        {
            // True only when a key was actually removed, so a missing key and an error both give
            // false.
            return await GetDatabase().KeyDeleteAsync(key).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete key {Key}", key);
            return false;
        }
    }

    /// <inheritdoc />
    public async Task<bool> SAddAsync(string key, string member, CancellationToken cancellationToken = default)
    {
        try
        {
            // Redis reports false when the member is already in the set, so adding a duplicate
            // returns false just as an error does.
            return await GetDatabase().SetAddAsync(key, member).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to add member to set {Key}", key);
            return false;
        }
    }

    /// <inheritdoc />
    public async Task<bool> SRemAsync(string key, string member, CancellationToken cancellationToken = default)
    {
        try
        {
            // False when the member was not in the set as well as on error.
            return await GetDatabase().SetRemoveAsync(key, member).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to remove member from set {Key}", key);
            return false;
        }
    }

    /// <inheritdoc />
    public async Task<IEnumerable<T>> SMembersAsync<T>(string key, CancellationToken cancellationToken = default) where T : class
    {
        try
        {
            var members = await GetDatabase().SetMembersAsync(key).ConfigureAwait(false);

            // Members are stored as plain strings (see SAddAsync and PerCallStreamManager)
            if (typeof(T) == typeof(string))
            {
                // The cast through object is needed because T is not known to be string at compile
                // time.
                return members.Select(m => (T)(object)m.ToString()).ToList();
            }

            // ToList runs every deserialization inside the try, so one unparsable member sends the
            // whole call to the catch and the caller gets an empty sequence.
            return members.Select(m => JsonConvert.DeserializeObject<T>(m.ToString())!).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get members of set {Key}", key);
            return Enumerable.Empty<T>();
        }
    }

    /// <inheritdoc />
    public async Task<bool> ExpireAsync(string key, TimeSpan expiry, CancellationToken cancellationToken = default)
    {
        try
        {
            // Redis answers false when the key does not exist, so no expiry is set on a missing
            // key.
            return await GetDatabase().KeyExpireAsync(key, expiry).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to set expiry on key {Key}", key);
            return false;
        }
    }

    /// <inheritdoc />
    public async Task<IEnumerable<string>> KeysAsync(string pattern, CancellationToken cancellationToken = default)
    {
        // The list is filled as the scan runs, so on an error or cancellation the keys found so
        // far are still returned.
        var keys = new List<string>();

        try
        {
            // Using the database number from GetDatabase makes the scan look at the same database
            // index as the other commands.
            var database = GetDatabase().Database;
            await foreach (var key in _connectionPool.GetServer().KeysAsync(database, pattern).WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                keys.Add(key.ToString());
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to list keys matching {Pattern}", pattern);
        }

        return keys;
    }

    /// <inheritdoc />
    public async Task<bool> CreateConsumerGroupAsync(string streamName, string consumerGroup, CancellationToken cancellationToken = default)
    {
        try
        {
            // createStream adds the stream if it is missing, and the new-messages position means
            // entries already in the stream are not delivered to this group.
            await GetDatabase()
                .StreamCreateConsumerGroupAsync(streamName, consumerGroup, StreamPosition.NewMessages, createStream: true)
                .ConfigureAwait(false);

            _logger.LogInformation("Created consumer group {ConsumerGroup} for stream {StreamName}", consumerGroup, streamName);
            return true;
        }
        catch (RedisServerException ex) when (ex.Message.Contains("BUSYGROUP"))
        {
            // An existing group is reported as success, so calling this twice for the same stream
            // and group returns true both times.
            _logger.LogDebug("Consumer group {ConsumerGroup} already exists for stream {StreamName}", consumerGroup, streamName);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create consumer group {ConsumerGroup} for stream {StreamName}", consumerGroup, streamName);
            return false;
        }
    }

    /// <inheritdoc />
    public async Task<StreamEntry[]> ReadFromStreamAsync(string streamName, string consumerGroup, string consumerName, int count = 10, int blockMilliseconds = 5000, CancellationToken cancellationToken = default)
    {
        try
        {
            // StackExchange.Redis cannot send a blocking XREADGROUP, so the block is honoured by reading again
            var deadline = DateTime.UtcNow.AddMilliseconds(blockMilliseconds);
            // Example with blockMilliseconds 250: reads at about 0, 100 and 200 ms find nothing,
            // the wait shrinks to about 50 ms, and the read after it is returned even if empty.
            // With 0 or a negative value, exactly one read is made.
            while (true)
            {
                var entries = await GetDatabase()
                    .StreamReadGroupAsync(streamName, consumerGroup, consumerName, StreamPosition.NewMessages, count)
                    .ConfigureAwait(false);

                var remaining = deadline - DateTime.UtcNow;
                // Returns as soon as any entries arrive, up to count of them, without waiting for
                // the full count.
                if (entries.Length > 0 || remaining <= TimeSpan.Zero)
                {
                    return entries;
                }

                // Cancelling the token makes Task.Delay throw OperationCanceledException, which
                // the catch filter lets through, so cancellation reaches the caller as an
                // exception instead of an empty array.
                await Task.Delay(remaining < ReadPollInterval ? remaining : ReadPollInterval, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Failed to read from stream {StreamName} as {ConsumerName} in group {ConsumerGroup}", streamName, consumerName, consumerGroup);
            // An error returns the same empty array as a timeout with no messages.
            return Array.Empty<StreamEntry>();
        }
    }

    /// <inheritdoc />
    public async Task<long> AcknowledgeStreamMessagesAsync(string streamName, string groupName, params string[] messageIds)
    {
        try
        {
            var ids = messageIds.Select(id => (RedisValue)id).ToArray();
            // Redis counts only ids that were pending for this group, so unknown or already
            // acknowledged ids add nothing to the result.
            return await GetDatabase().StreamAcknowledgeAsync(streamName, groupName, ids).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to acknowledge {Count} messages on stream {StreamName} for group {GroupName}", messageIds.Length, streamName, groupName);
            // An error returns 0, the same as acknowledging ids that were not pending.
            return 0;
        }
    }

    /// <inheritdoc />
    public async Task<bool> IsConnectionHealthyAsync()
    {
        try
        {
            // GetDatabase reconnects through the pool when the connection was lost
            await GetDatabase().PingAsync().ConfigureAwait(false);
            // True only after a PING round trip completes without throwing.
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Redis connection is not healthy");
            return false;
        }
    }

    /// <inheritdoc />
    public async Task<IEnumerable<StreamMessageResult>> ReadStreamMessagesAsync(string streamName, string consumerGroup, string consumerName, int count = 10, CancellationToken cancellationToken = default)
    {
        try
        {
            // One non-blocking read that returns at once when nothing is new; the new-messages
            // position skips entries already delivered but not acknowledged, which only
            // ReclaimStuckMessagesAsync brings back.
            var entries = await GetDatabase()
                .StreamReadGroupAsync(streamName, consumerGroup, consumerName, StreamPosition.NewMessages, count)
                .ConfigureAwait(false);

            // Each entry's id text is paired with the entry, so callers can pass MessageId
            // straight to AcknowledgeMessageAsync.
            return entries.Select(entry => new StreamMessageResult { MessageId = entry.Id.ToString(), Message = entry }).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to read messages from stream {StreamName} as {ConsumerName} in group {ConsumerGroup}", streamName, consumerName, consumerGroup);
            return Enumerable.Empty<StreamMessageResult>();
        }
    }

    /// <inheritdoc />
    public Task<T> DeserializeMessageAsync<T>(StreamEntry message, CancellationToken cancellationToken = default) where T : class
    {
        try
        {
            // Entries hold one field: "data", or the consumer group's name when published with a group
            var payload = message.Values.FirstOrDefault().Value;
            // Only the first field's value is parsed, so an entry written by either publish
            // overload reads the same way; the work is synchronous and wrapped in a completed
            // task.
            return Task.FromResult(JsonConvert.DeserializeObject<T>(payload.ToString())!);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to deserialize stream message {MessageId} to {Type}", message.Id, typeof(T).Name);
            // On failure the task holds null even though the signature promises a T.
            return Task.FromResult<T>(null!);
        }
    }

    /// <inheritdoc />
    public async Task<bool> AcknowledgeMessageAsync(string streamName, string consumerGroup, string messageId, CancellationToken cancellationToken = default)
    {
        // True when at least one entry was acknowledged; an unknown id, a repeated acknowledgement
        // and an error all give false, because the inner call returns 0 for each.
        return await AcknowledgeStreamMessagesAsync(streamName, consumerGroup, messageId).ConfigureAwait(false) > 0;
    }

    /// <inheritdoc />
    public Task<bool> PublishToStreamAsync<T>(string streamName, T data, CancellationToken cancellationToken = default) where T : class
    {
        // Forwards to the base client's overload that has no group.
        return base.PublishToStreamAsync(streamName, data);
    }

    /// <inheritdoc />
    public Task<bool> PublishToStreamAsync<T>(string streamName, string consumerGroup, T data, CancellationToken cancellationToken = default) where T : class
    {
        // Forwards to the base client's group overload, the one the example program uses before
        // reading through the group.
        return base.PublishToStreamAsync(streamName, consumerGroup, data);
    }

    /// <inheritdoc />
    public async Task<IEnumerable<SortedSetEntry>> GetSortedSetRangeByScoreAsync(string key, double start = double.NegativeInfinity, double stop = double.PositiveInfinity, CancellationToken cancellationToken = default)
    {
        try
        {
            // With the default infinite bounds this returns the whole sorted set with scores,
            // ordered from lowest to highest score.
            return await GetDatabase().SortedSetRangeByScoreWithScoresAsync(key, start, stop).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to read sorted set {Key} by score", key);
            return Enumerable.Empty<SortedSetEntry>();
        }
    }

    /// <inheritdoc />
    public async Task<bool> RemoveFromSortedSetAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        try
        {
            // False when the value was not in the sorted set as well as on error.
            return await GetDatabase().SortedSetRemoveAsync(key, value).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to remove a value from sorted set {Key}", key);
            return false;
        }
    }

    /// <inheritdoc />
    public async Task<List<StreamEntry>> ReclaimStuckMessagesAsync(
        string streamName,
        string groupName,
        string currentConsumer,
        int minIdleTimeMs = 60000,
        int maxCount = 10,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The scan starts at 0-0, the beginning of the group's pending list, and moves up to
            // maxCount entries idle for at least minIdleTimeMs (60000 ms, one minute, by default)
            // to currentConsumer.
            var result = await GetDatabase()
                .StreamAutoClaimAsync(streamName, groupName, currentConsumer, minIdleTimeMs, "0-0", maxCount)
                .ConfigureAwait(false);

            // Claimed slots can come back as null entries, which are dropped so callers only
            // receive entries that carry fields.
            var claimed = result.ClaimedEntries.Where(entry => !entry.IsNull).ToList();
            if (claimed.Count > 0)
            {
                _logger.LogInformation("Reclaimed {Count} stuck messages on stream {StreamName} for consumer {ConsumerName}", claimed.Count, streamName, currentConsumer);
            }

            return claimed;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to reclaim stuck messages on stream {StreamName} for group {GroupName}", streamName, groupName);
            return new List<StreamEntry>();
        }
    }

    /// <inheritdoc />
    public async Task<bool> CleanupOldAcknowledgedMessagesAsync(
        string streamName,
        int maxStreamLength = 500,
        int trimToLength = 250,
        CancellationToken cancellationToken = default)
    {
        // Persistent work queues must never be trimmed
        if (StreamNames.IsPersistentWorkQueue(streamName))
        {
            // Skipping returns false, the same result as a stream that is short enough and as an
            // error.
            _logger.LogDebug("Stream {StreamName} is a persistent work queue and is not trimmed", streamName);
            return false;
        }

        try
        {
            var database = GetDatabase();
            var length = await database.StreamLengthAsync(streamName).ConfigureAwait(false);
            // Example with the defaults: a stream of 600 entries is trimmed to 250, removing 350,
            // while one of exactly 500 is left alone.
            if (length <= maxStreamLength)
            {
                return false;
            }

            // Trimming removes the oldest entries by id until trimToLength remain, whatever the
            // consumer groups have acknowledged.
            var removed = await database.StreamTrimAsync(streamName, trimToLength).ConfigureAwait(false);
            _logger.LogInformation("Trimmed {Removed} messages from stream {StreamName}", removed, streamName);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to trim stream {StreamName}", streamName);
            return false;
        }
    }
}
