namespace CYVITIX.Services.Messaging.Constants;

/// <summary>
/// Lists the consumer-group names used by RedisStreamWorker subscribers across services.
/// Names must remain stable for parity with the AWS implementation.
/// </summary>
public static class ConsumerGroupNames
{
    // ====================================================
    // PlatformUsageStream - Lifecycle audit persistence
    // ====================================================
    public static readonly string LifecycleAuditConsumerGroup = "LifecycleAuditConsumerGroup";

    // ====================================================
    // PlatformUsageStream - Durable usage fact publish
    // ====================================================
    public static readonly string PlatformUsageConsumerGroup = "PlatformUsageConsumerGroup";

    // =======================================
    // SfObjectSyncStream message - CallingAPI
    // =======================================
    public static readonly string SfObjectSyncConsumerGroup = "SfObjectSyncConsumerGroup";

    // ================================================
    // ContactCoachingTips message - CallingAPI
    // ================================================
    public static readonly string ContactCoachingTipsConsumerGroup = "ContactCoachingTipsConsumerGroup";

    // ====================================================
    // CallSyncNotifyStream  message - RealtimeWebSocketAPI
    // ====================================================
    public static readonly string CallSyncNotifyConsumerGroup = "CallSyncNotifyConsumerGroup";

    // ====================================================
    // SignalMessageStream - RealtimeWebSocketAPI
    // ====================================================
    public static readonly string SignalMessageConsumerGroup = "SignalMessageConsumerGroup";
    
    // ====================================================
    // VoicemailSuccessStream - RealtimeWebSocketAPI
    // ====================================================
    public static readonly string VoicemailSuccessConsumerGroup = "VoicemailSuccessConsumerGroup";

    // ====================================================
    // TranscriptionSyncQueue - CallingAPI
    // ====================================================
    public static readonly string TranscriptionSyncConsumerGroup = "TranscriptionSyncConsumerGroup";

    /// <summary>
    /// Consumer group for Transcription Service processing Deepgram audio
    /// </summary>
    public static readonly string TranscriptionConsumerGroup = "transcription-service";

    /// <summary>
    /// Consumer group for Record Transcription Service processing recorded call audio
    /// </summary>
    public static readonly string RecordTranscriptionConsumerGroup = "record-transcription-service";

    /// <summary>
    /// Consumer group for Storage Service saving Transcriptions and call Records
    /// </summary>
    public static readonly string StorageConsumerGroup = "storage-service";

    /// <summary>
    /// Consumer group for Storage Service saving Transcriptions and call Records (AWS parity)
    /// </summary>
    public static readonly string StorageTranscriptionConsumerGroup = "storage-service-transcription";

    /// <summary>
    /// Consumer group for Storage Service finalizing recorded call audio records (AWS parity)
    /// </summary>
    public static readonly string StorageRecordedAudioConsumerGroup = "storage-service-recorded-audio";

    /// <summary>
    /// Consumer group for Realtime Service broadcasting to WebSocket clients
    /// </summary>
    public static readonly string RealtimeConsumerGroup = "realtime-service";

    /// <summary>
    /// Consumer group for Bookmark Service detecting keyword bookmarks
    /// </summary>
    public static readonly string BookmarkConsumerGroup = "bookmark-service";

    /// <summary>
    /// Consumer group for AudioIngest Service forwarding audio to Deepgram and Voice Bot
    /// </summary>
    public static readonly string AudioIngestConsumerGroup = "audioingest-service";

    /// <summary>
    /// Consumer group for CTI telephony event processing
    /// </summary>
    public static readonly string TelephonyEventConsumerGroup = "telephonyevent-service";

    /// <summary>
    /// Consumer group for CTI call log context enrichment and cleanup
    /// </summary>
    public static readonly string CallLogContextConsumerGroup = "calllogcontext-service";

    /// <summary>
    /// Consumer group for system alert persistence and realtime broadcast
    /// </summary>
    public static readonly string SystemAlertConsumerGroup = "systemalert-service";

    /// <summary>
    /// Consumer group for EmailRequestStream — email service send consumer
    /// </summary>
    public static readonly string EmailRequestConsumerGroup = "EmailRequestConsumerGroup";

    /// <summary>
    /// Consumer group for unified call log context from VoIP.ms CTI events
    /// </summary>
    public static readonly string CtiVoipConsumerGroup = "cti-voip-calllogcontext";

    /// <summary>
    /// Consumer group for unified call log context from Five9 CTI events
    /// </summary>
    public static readonly string CtiFive9ConsumerGroup = "cti-five9-calllogcontext";

    /// <summary>
    /// Consumer group for unified call log context from ThreeCX CTI events
    /// </summary>
    public static readonly string CtiThreeCXConsumerGroup = "cti-threecx-calllogcontext";

    /// <summary>
    /// Consumer group for unified CallEvent publishing from Bot CTI events
    /// </summary>
    public static readonly string CtiBotConsumerGroup = "cti-bot-calllogcontext";

    /// <summary>
    /// Consumer group for unified CallEvent publishing from RocketVC CTI events
    /// </summary>
    public static readonly string CtiRocketVcConsumerGroup = "cti-rocketvc-calllogcontext";

    /// <summary>
    /// Consumer group for Real-time Service consuming call events
    /// </summary>
    public static readonly string CallEventRealtimeGroup = "callevent-realtime-service";

    /// <summary>
    /// Consumer group for Analytics Service consuming call events
    /// </summary>
    public static readonly string CallEventAnalyticsGroup = "callevent-analytics-service";

    /// <summary>
    /// Consumer group for Transcript Service consuming call events
    /// (for tracking recording completion and coordinating AES & BSS sync)
    /// </summary>
    public static readonly string CallEventTranscriptGroup = "callevent-transcript-service";

    /// <summary>
    /// Consumer group for Transcript Event AI Service
    /// Processes transcript events for action items, sentiment analysis, and goal tracking
    /// </summary>
    public static readonly string TranscriptEventAIGroup = "transcriptevent-ai-service";

    /// <summary>
    /// Consumer group for AI Insight to Realtime Service
    /// Broadcasts AI insights to WebSocket clients for real-time UI updates
    /// </summary>
    public static readonly string AIInsightRealtimeGroup = "aiinsight-realtime-service";

    /// <summary>
    /// Consumer group for Bookmark Real-time Service consuming bookmark events
    /// Broadcasts bookmark alerts and notifications to clients via WebSocket
    /// </summary>
    public static readonly string BookmarkEventRealtimeGroup = "bookmarkevent-realtime-service";

    /// <summary>
    /// Consumer group for Analytics & Monitoring Service consuming bookmark events
    /// Tracks bookmark metrics, triggering conditions, and quality assurance
    /// </summary>
    public static readonly string BookmarkEventAnalyticsGroup = "bookmarkevent-analytics-service";

    public static readonly string BookmarkActionCRMGroup = "bookmarkaction-crm-service";

    public static readonly string BookmarkActionNotificationGroup = "bookmarkaction-notification-service";

    /// <summary>
    /// Consumer group for Bookmark CRM Sync Service
    /// Syncs bookmark records to CRM platform (Salesforce/HubSpot) as updated records
    /// </summary>
    public static readonly string BookmarkCRMSyncGroup = "bookmarkcrm-sync-service";

    /// <summary>
    /// Consumer group for Contact Briefing AI Processor Service
    /// Processes contact briefing generation requests via OpenAI
    /// </summary>
    public static readonly string ContactBriefingAIProcessorGroup = "contactbriefing-aiprocessor-service";

    /// <summary>
    /// Transactional integration outbox orchestrator: leases integration-business-events and
    /// fans each BusinessEvent out into per-target integration-jobs.
    /// </summary>
    public static readonly string IntegrationOrchestratorGroup = "integration-orchestrator";

    /// <summary>
    /// Transactional integration outbox worker: leases integration-jobs per provider and writes
    /// the delivery-attempt evidence (sent/retry/dead_letter).
    /// </summary>
    public static readonly string IntegrationJobWorkerGroup = "integration-job-worker";
}
