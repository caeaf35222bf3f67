using CYVITIX.Services.Messaging.Models.PublishStream.SfSync;

namespace CYVITIX.Services.Messaging.Services;

/// <summary>
/// Rebuilds the full SFSyncPayload (call + TenantSFConfig SF mappings) for a
/// call so the messaging layer can publish them together.
/// </summary>
public interface ISfSyncPayloadRefresher
{
    Task<SFSyncPayload?> GetCurrentPayloadAsync(
        string tenantCode,
        string callRecordId,
        CancellationToken cancellationToken = default);
}
