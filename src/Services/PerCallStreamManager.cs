/*
 * Keeps a Redis set per registry key that records which call IDs are active, plus helpers that
 * create stream consumer groups and delete streams, either now or after a delay. Each Redis
 * operation gets its database handle through a fresh DI scope in GetDatabase, and every public
 * method catches and logs its own errors instead of throwing. An in-memory copy of each registry
 * set is refreshed from Redis at most every five seconds by GetActiveCallIdsAsync. That copy
 * serves reads and is the fallback when Redis is unavailable or a call fails; register and
 * unregister only patch a copy that already exists. Pending deletions are tracked per stream name,
 * so a later schedule for the same stream cancels the earlier one.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;
using System.Collections.Concurrent;
using System.Linq;

namespace CYVITIX.Services.Messaging.Services;

/// <summary>
/// Service for managing per-call Redis streams
/// </summary>
public class PerCallStreamManager : IPerCallStreamManager
{
    /// <summary>
    /// Used to open a short-lived scope each time a database handle is needed. The pooled client is
    /// registered as scoped while this manager is registered as a singleton in
    /// AddRedisConnectionPooling.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<PerCallStreamManager> _logger;
    
    // Cache for active call IDs per registry (much faster than Redis call)
    private readonly ConcurrentDictionary<string, HashSet<string>> _activeCallsCache = new();
    /// <summary>
    /// UTC time at which each registry's cached set was last loaded from Redis; a missing entry
    /// forces a load on the next GetActiveCallIdsAsync. The cached HashSets are not thread-safe, so
    /// the methods below lock on the set instance when adding, removing, copying or testing
    /// members.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _cacheLastRefresh = new();
    /// <summary>
    /// A read within five seconds of the last load is served from memory, so a call registered
    /// through another instance can stay invisible here for up to that long.
    /// </summary>
    private readonly TimeSpan _cacheRefreshInterval = TimeSpan.FromSeconds(5); // Refresh from Redis every 5 seconds
    
    // Track scheduled cleanups to allow cancellation when new consumers connect
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _scheduledCleanups = new();
    
    public PerCallStreamManager(IServiceScopeFactory scopeFactory, ILogger<PerCallStreamManager> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }
    
    /// <summary>
    /// Opens a scope, resolves the pooled client, takes its database handle and disposes the scope
    /// on return. A null result makes each caller either log a warning and return or fall back to
    /// the cache.
    /// </summary>
    private IDatabase? GetDatabase()
    {
        using var scope = _scopeFactory.CreateScope();
        var pooledClient = scope.ServiceProvider.GetRequiredService<IRedisMessageClientWithPooling>();
        return pooledClient.GetDatabase();
    }

    /// <summary>
    /// Adds the call ID to the Redis set at registryKey and renews the whole set's expiry to 24
    /// hours, so a registry with no registrations for a day is dropped by Redis. Adding to a set is
    /// idempotent, so registering the same ID twice leaves one member.
    /// </summary>
    public async Task RegisterStreamAsync(string registryKey, string callId, CancellationToken cancellationToken = default)
    {
        try
        {
            var db = GetDatabase();
            if (db == null)
            {
                _logger.LogWarning("Redis database not available for registering stream {CallId}", callId);
                return;
            }
            await db.SetAddAsync(registryKey, callId).ConfigureAwait(false);
            // Refresh accumulator TTL
            await db.KeyExpireAsync(registryKey, TimeSpan.FromHours(24)).ConfigureAwait(false);
            
            // Update cache (no lock needed for ConcurrentDictionary operations)
            if (_activeCallsCache.TryGetValue(registryKey, out var cachedCalls))
            {
                // Only a registry that is already cached gets the ID added here; an uncached
                // registry picks it up from Redis on its next load. The lock keeps concurrent
                // readers from copying the set while it changes.
                lock (cachedCalls)
                {
                    cachedCalls.Add(callId);
                }
            }
            
            _logger.LogDebug("Registered call {CallId} in registry {RegistryKey}", callId, registryKey);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error registering call {CallId} in registry {RegistryKey}", callId, registryKey);
        }
    }

    /// <summary>
    /// Removes the ID from the Redis set; removing an absent ID does nothing in Redis. The set's
    /// expiry is left unchanged.
    /// </summary>
    public async Task UnregisterStreamAsync(string registryKey, string callId, CancellationToken cancellationToken = default)
    {
        try
        {
            var db = GetDatabase();
            if (db == null)
            {
                _logger.LogWarning("Redis database not available for unregistering stream {CallId}", callId);
                return;
            }
            await db.SetRemoveAsync(registryKey, callId).ConfigureAwait(false);

            // Update cache
            if (_activeCallsCache.TryGetValue(registryKey, out var cachedCalls))
            {
                // Mirrors the removal in the cached set, if one exists, so local reads stop
                // returning the call before the next refresh.
                lock (cachedCalls)
                {
                    cachedCalls.Remove(callId);
                }
            }

            _logger.LogDebug("Unregistered call {CallId} from registry {RegistryKey}", callId, registryKey);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error unregistering call {CallId} from registry {RegistryKey}", callId, registryKey);
        }
    }

    /// <summary>
    /// Returns a snapshot list of the registry's call IDs. When the registry was never loaded, or
    /// its last load is more than five seconds old, the set is read from Redis and replaces the
    /// cache; otherwise the cached set is copied under its lock. Example: after a load at t=0 s, a
    /// read at t=4.9 s comes from memory, while a read at t=5.1 s goes back to Redis.
    /// </summary>
    public async Task<IEnumerable<string>> GetActiveCallIdsAsync(string registryKey, CancellationToken cancellationToken = default)
    {
        try
        {
            // Check cache first
            if (!_cacheLastRefresh.TryGetValue(registryKey, out var lastRefresh) || 
                DateTime.UtcNow - lastRefresh > _cacheRefreshInterval)
            {
                // Cache miss or expired - refresh from Redis
                var db = GetDatabase();
                // Without a database the refresh time is not updated, so every later call retries
                // Redis and returns the stale cache until a load succeeds.
                if (db == null)
                {
                    _logger.LogWarning("Redis database not available for getting active calls");
                    // Return cached value if available, otherwise empty
                    if (_activeCallsCache.TryGetValue(registryKey, out var cached))
                        lock (cached) return cached.ToList();
                    return Enumerable.Empty<string>();
                }
                var members = await db.SetMembersAsync(registryKey).ConfigureAwait(false);
                // Members are turned into strings, null or empty ones are dropped, and duplicates
                // collapse in the HashSet.
                var callIds = members
                    .Select(m => m.ToString())
                    .Where(m => !string.IsNullOrEmpty(m))
                    .ToHashSet();
                
                // Update cache
                _activeCallsCache[registryKey] = callIds;
                // A new set instance is swapped in instead of editing the cached one, so copies
                // other threads already took from the old set are unaffected.
                _cacheLastRefresh[registryKey] = DateTime.UtcNow;
                
                // A copy is returned so callers never enumerate the set the cache keeps.
                return callIds.ToList();
            }
            
            // Return cached value
            if (_activeCallsCache.TryGetValue(registryKey, out var activeCalls))
                lock (activeCalls) return activeCalls.ToList();
            return Enumerable.Empty<string>();
        }
        catch (Exception ex)
        {
            // Any failure, such as a Redis timeout, falls back to the cached snapshot or an empty
            // sequence. The refresh time stays old, so the next call retries Redis.
            _logger.LogError(ex, "Error getting active call IDs from registry {RegistryKey}", registryKey);
            // Return cached value if available, otherwise empty
            if (_activeCallsCache.TryGetValue(registryKey, out var cached))
                lock (cached) return cached.ToList();
            return Enumerable.Empty<string>();
        }
    }

    /// <summary>
    /// Makes sure the consumer group exists on the stream. A pending-entries query on the group
    /// succeeds when the group exists; a NOGROUP or missing-key server error means it must be
    /// created. The group starts at new messages only, so entries already in the stream are not
    /// delivered to it. createStream makes an empty stream when the key is absent.
    /// </summary>
    public async Task EnsureConsumerGroupAsync(string streamName, string consumerGroup, CancellationToken cancellationToken = default)
    {
        try
        {
            var db = GetDatabase();
            if (db == null)
            {
                _logger.LogWarning("Redis database not available for creating consumer group");
                return;
            }
            
            // Check if consumer group already exists using StreamPendingAsync
            // This will throw if the group doesn't exist, which we'll catch
            try
            {
                // Any other RedisServerException from this probe does not match the filter and
                // goes to the outer catch, so no creation is attempted.
                await db.StreamPendingAsync(streamName, consumerGroup).ConfigureAwait(false);
                _logger.LogDebug("Consumer group {ConsumerGroup} already exists for stream {StreamName}", consumerGroup, streamName);
                return;
            }
            catch (RedisServerException ex) when (ex.Message.Contains("NOGROUP") || ex.Message.Contains("no such key"))
            {
                // Group doesn't exist - create it
            }
            
            // Create consumer group
            try
            {
                // If another caller creates the group between the probe and this call, Redis
                // answers BUSYGROUP, and the catch below treats that as success.
                await db.StreamCreateConsumerGroupAsync(
                    streamName,
                    consumerGroup,
                    StreamPosition.NewMessages,
                    createStream: true).ConfigureAwait(false);
                
                _logger.LogInformation("Created consumer group {ConsumerGroup} for stream {StreamName}", consumerGroup, streamName);
            }
            catch (StackExchange.Redis.RedisServerException ex) when (ex.Message.Contains("BUSYGROUP"))
            {
                // Another replica created it simultaneously - this is fine
                _logger.LogDebug("Consumer group {ConsumerGroup} was created by another replica", consumerGroup);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error ensuring consumer group {ConsumerGroup} for stream {StreamName}", consumerGroup, streamName);
        }
    }

    /// <summary>
    /// Replaces any pending deletion for the stream with a new one that fires after delay. The old
    /// token source is removed, cancelled and disposed first, so a second call for the same stream
    /// stops the earlier timer. The new source is linked to the caller's token, so cancelling that
    /// token also aborts the wait. The method does not await the timer: deletion runs on a
    /// thread-pool task.
    /// </summary>
    public async Task ScheduleStreamCleanupAsync(string streamName, TimeSpan delay, CancellationToken cancellationToken = default)
    {
        // Cancel any existing scheduled cleanup for this stream
        if (_scheduledCleanups.TryRemove(streamName, out var existingCts))
        {
            existingCts.Cancel();
            existingCts.Dispose();
        }
        
        var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _scheduledCleanups[streamName] = cts;
        
        _logger.LogInformation("Scheduled cleanup for stream {StreamName} in {Delay}", streamName, delay);
        
        // Schedule cleanup in background
        _ = Task.Run(async () =>
        {
            try
            {
                // If the token is cancelled during the wait, Task.Delay throws
                // OperationCanceledException, which lands in the catch below. The
                // IsCancellationRequested check covers a cancel that arrives just after the delay
                // ends.
                await Task.Delay(delay, cts.Token).ConfigureAwait(false);
                
                // Check if cleanup was cancelled (e.g., new consumer connected)
                if (!cts.Token.IsCancellationRequested)
                {
                    await DeleteStreamAsync(streamName, cts.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogDebug("Scheduled cleanup for stream {StreamName} was cancelled", streamName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during scheduled cleanup for stream {StreamName}", streamName);
            }
            finally
            {
                // The key-and-value overload removes the entry only while it still maps to this
                // token source, so a newer schedule that has already replaced it stays in place.
                _scheduledCleanups.TryRemove(new KeyValuePair<string, CancellationTokenSource>(streamName, cts));
                cts.Dispose();
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Deletes the key whatever its type. KeyDelete returns false when the key did not exist, and
    /// that case is logged at debug level, not as an error.
    /// </summary>
    public async Task DeleteStreamAsync(string streamName, CancellationToken cancellationToken = default)
    {
        try
        {
            var db = GetDatabase();
            if (db == null)
            {
                _logger.LogWarning("Redis database not available for deleting stream {StreamName}", streamName);
                return;
            }
            var deleted = await db.KeyDeleteAsync(streamName).ConfigureAwait(false);
            
            if (deleted)
            {
                _logger.LogInformation("Deleted stream {StreamName}", streamName);
            }
            else
            {
                _logger.LogDebug("Stream {StreamName} did not exist or was already deleted", streamName);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting stream {StreamName}", streamName);
        }
    }

    /// <summary>
    /// Asks Redis directly instead of the five-second cache. The cache is used only when no
    /// database is available or the call throws, and a registry that was never loaded answers
    /// false.
    /// </summary>
    public async Task<bool> IsCallRegisteredAsync(string registryKey, string callId, CancellationToken cancellationToken = default)
    {
        try
        {
            var db = GetDatabase();
            if (db == null)
            {
                // Check cache as fallback
                if (!_activeCallsCache.TryGetValue(registryKey, out var cached)) return false;
                lock (cached) return cached.Contains(callId);
            }
            return await db.SetContainsAsync(registryKey, callId).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking if call {CallId} is registered in {RegistryKey}", callId, registryKey);
            // Check cache as fallback
            if (!_activeCallsCache.TryGetValue(registryKey, out var cached)) return false;
            lock (cached) return cached.Contains(callId);
        }
    }

    /// <summary>
    /// Returns the Redis set size, which is 0 for a missing key. On the same fallbacks as
    /// IsCallRegisteredAsync it returns the cached count, or 0 for a registry that was never
    /// loaded.
    /// </summary>
    public async Task<long> GetActiveCallCountAsync(string registryKey, CancellationToken cancellationToken = default)
    {
        try
        {
            var db = GetDatabase();
            if (db == null)
            {
                // Return cached count
                return _activeCallsCache.TryGetValue(registryKey, out var cached) ? cached.Count : 0;
            }
            return await db.SetLengthAsync(registryKey).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting active call count from registry {RegistryKey}", registryKey);
            // Return cached count
            return _activeCallsCache.TryGetValue(registryKey, out var cached) ? cached.Count : 0;
        }
    }
}
