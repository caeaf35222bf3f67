namespace CYVITIX.Services.Messaging.Enums;

/// <summary>Whether audit rows also become platform usage facts.</summary>
public enum AuditLogPersistenceMode
{
    /// <summary>Lifecycle audit only (default for existing lifecycle payloads).</summary>
    Lifecycle = 0,

    /// <summary>Also publish to platform usage tracking when billable.</summary>
    PlatformAction = 1
}
