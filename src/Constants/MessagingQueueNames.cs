/*
 * Holds the string names that producers and consumers share to reach the same Redis queues and
 * streams. Each value equals its field name, so a value changed on only one side stops delivery
 * between them. The fields are static readonly rather than const, so they cannot be used as
 * attribute arguments or switch case labels.
 */
namespace CYVITIX.Services.Messaging.Constants;

/// <summary>
/// Stable queue, stream, and tenant hash names used across call-notification services.
/// </summary>
public static class MessagingQueueNames
{
    /// <summary>
    /// Named as a stream rather than a queue, like PlatformUsageStream at the end of this list.
    /// </summary>
    public static readonly string LifecycleAuditStream = "LifecycleAuditStream";
    public static readonly string PaymentsUsageSyncQueue = "PaymentsUsageSyncQueue";
    public static readonly string ProductSubscriptionUpdateQueue = "ProductSubscriptionUpdateQueue";
    public static readonly string ProductSubscriptionDeleteQueue = "ProductSubscriptionDeleteQueue";
    public static readonly string HubspotBulkSyncQueue = "HubspotBulkSyncQueue";
    public static readonly string HubspotAuthOwnerIdUpdateQueue = "HubspotAuthOwnerIdUpdateQueue";
    public static readonly string SalesforceBulkSyncQueue = "SalesforceBulkSyncQueue";
    public static readonly string ScheduledNotificationsQueue = "ScheduledNotificationsQueue";
    public static readonly string ContactNotificationsSyncQueue = "ContactNotificationsSyncQueue";
    public static readonly string SalesforceTicketSyncQueue = "SalesforceTicketSyncQueue";
    public static readonly string CallRecordFinalizeSyncQueue = "CallRecordFinalizeSyncQueue";
    public static readonly string ContactCoachingTipsSyncQueue = "ContactCoachingTipsSyncQueue";
    public static readonly string SFObjectSyncQueue = "SFObjectSyncQueue";
    public static readonly string SignalSyncQueue = "SignalSyncQueue";
    public static readonly string CallSyncNotifyQueue = "CallSyncNotifyQueue";
    public static readonly string VoicemailSuccessQueue = "VoicemailSuccessQueue";
    /// <summary>
    /// Unlike its neighbours, this name has no Queue or Stream suffix, but it must still match
    /// exactly wherever it is published or consumed.
    /// </summary>
    public static readonly string RetryCallAISummary = "RetryCallAISummary";
    public static readonly string TranscriptionSyncQueue = "TranscriptionSyncQueue";
    public static readonly string RealTimeTranscriptWindowQueue = "RealTimeTranscriptWindowQueue";
    public static readonly string PlatformUsageStream = "PlatformUsageStream";
}
