using CYVITIX.Services.Messaging.Models.PublishStream.SfSync;

namespace CYVITIX.Services.Messaging.Services;

/// <summary>
/// Interface for managing SF sync state
/// </summary>
public interface ISfSyncStateService
{
    /// <summary>
    /// Updates the sync state for a call
    /// </summary>
    Task<bool> UpdateSyncStateAsync(
        string callRecordId,
        string tenantCode,
        string userId,
        bool isPackageInstall,
        string applicationUrl,
        SyncStateUpdate update,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the current sync state for a call
    /// </summary>
    Task<CallSyncState?> GetSyncStateAsync(
        string callRecordId,
        string tenantCode,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Forces a full sync publish for a call (used for manual refresh)
    /// </summary>
    Task<bool> ForceSyncAsync(
        string callRecordId,
        string tenantCode,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Cleans up stale sync states
    /// </summary>
    Task<int> CleanupStaleSyncStatesAsync(CancellationToken cancellationToken = default);
}
