namespace CYVITIX.Services.Messaging.Constants;

/// <summary>
/// Tenant-keyed Redis cache of normalized integration targets rebuilt and invalidated by CallingAPI
/// CRUD. telefonyevent only publishes integration-business-events for tenants that have routes, so
/// call flows stay free of integration overhead when no integration is configured.
/// </summary>
public static class IntegrationRouteCacheKeys
{
    /// <summary>Cached target list key for a tenant (case-insensitive).</summary>
    public static string ForTenant(string tenantCode) =>
        "integration:routes:" + tenantCode.Trim().ToLowerInvariant();

    /// <summary>Reserved member inside each tenant routes hash marking tenant presence.</summary>
    public const string PresenceMarker = "__routes__";

    public static readonly TimeSpan Ttl = TimeSpan.FromDays(7);
}
