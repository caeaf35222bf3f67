namespace CYVITIX.Services.Messaging.Constants;

/// <summary>
/// Constants for Salesforce as a Sink (Sa-) task persistence pipeline
/// </summary>
public static class SfSyncConstants
{
    /// <summary>
    /// Redis Stream for incoming SF Task requests
    /// </summary>
    public const string SfTaskRequestStream = "sf-task-request-stream";

    /// <summary>
    /// Redis Stream for outgoing synced SF Task data
    /// </summary>
    public const string SfTaskSyncStream = "sf-task-sync-stream";

    /// <summary>
    /// Consumer group for TaskGeneration service
    /// </summary>
    public const string SfTaskRequestConsumerGroup = "sf-task-request-consumer-group";

    /// <summary>
    /// Consumer group for SF persistence service
    /// </summary>
    public const string SfTaskSyncConsumerGroup = "sf-task-sync-consumer-group";

    /// <summary>
    /// Key format for Redis Hash storing SF Sync State
    /// </summary>
    public const string SyncStateKeyPrefix = "sf:sync:state";
}
