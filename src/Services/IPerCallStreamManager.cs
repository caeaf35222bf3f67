namespace CYVITIX.Services.Messaging.Services;

public interface IPerCallStreamManager
{
    /// <summary>
    /// Register a new active call with namespaced registry key
    /// </summary>
    Task RegisterStreamAsync(string registryKey, string callId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unregister a completed call from namespaced registry
    /// </summary>
    Task UnregisterStreamAsync(string registryKey, string callId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all active call IDs from namespaced registry
    /// </summary>
    Task<IEnumerable<string>> GetActiveCallIdsAsync(string registryKey, CancellationToken cancellationToken = default);

    /// <summary>
    /// Ensure consumer group exists for a per-call stream
    /// </summary>
    Task EnsureConsumerGroupAsync(string streamName, string consumerGroup, CancellationToken cancellationToken = default);

    /// <summary>
    /// Schedule per-call stream cleanup after TTL expires
    /// </summary>
    Task ScheduleStreamCleanupAsync(string streamName, TimeSpan delay, CancellationToken cancellationToken = default);

    /// <summary>
    /// Delete per-call stream and consumer group
    /// </summary>
    Task DeleteStreamAsync(string streamName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Check if a call is registered in the specified registry
    /// </summary>
    Task<bool> IsCallRegisteredAsync(string registryKey, string callId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get total active call count for a specific registry
    /// </summary>
    Task<long> GetActiveCallCountAsync(string registryKey, CancellationToken cancellationToken = default);
}
