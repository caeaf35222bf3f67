namespace CYVITIX.Services.Messaging.Constants;

/// <summary>
/// Defines all Redis Stream names used for call notification pipeline
/// Maintains a stable vocabulary of stream names across services
/// </summary>
public static class StreamNames
{
    /// <summary>
    /// Gets audio streams name 
    /// </summary>
    /// <param name="callId"></param>
    /// <returns></returns>
    public static string GetAudioStreamName(string callId) => $"audio:{callId}";

    /// <summary>
    /// Gets transcript streams name
    /// </summary>
    /// <param name="callId"></param>
    /// <returns></returns>
    public static string GetTranscriptStreamName(string callId) => $"transcript:{callId}";

    /// <summary>
    /// Gets audio consumer group name 
    /// </summary>
    /// <param name="serviceName"></param>
    /// <returns></returns>
    public static string GetAudioConsumerGroup(string serviceName) => $"audio:{serviceName}";

    /// <summary>
    /// Gets transcript consumer group name
    /// </summary>
    /// <param name="serviceName">The service name.</param>
    public static string GetTranscriptConsumerGroup(string serviceName) => $"transcript:{serviceName}";

    /// <summary>
    /// The helpers above give stream names and group names the same prefix, so
    /// GetAudioStreamName("x") and GetAudioConsumerGroup("x") both return "audio:x". They stay
    /// apart only because one is a key and the other a group name inside a stream. The fixed names
    /// below are the literal Redis keys that producers and consumers must agree on. Renaming a
    /// field is local, but changing a value splits readers from writers.
    /// </summary>
    public static readonly string AnalyticalRecordStream = "AnalyticalRecordStream";

    // ====================================================
    // Sa-Services stream (AWS parity - in-process broadcast)
    //
    // Producers: telephony event handlers (in CallingAPI) that
    //            enqueue an SfTaskRequest for every telephony-specific
    //            event received (CallEnded, Voicemail, Custom,
    //            CallStatus realtime, CallRecorded, etc.)
    // Consumer:  SfObjectSyncBackgroundService hosted inside
    //            CallingAPI that drains the stream and calls
    //            HubspotService / SalesforceService to persist
    //            the call as a HubSpot Engagement / Salesforce Task
    // ====================================================
    public static readonly string SfObjectSyncStream = "SfObjectSyncStream";

    // ================================
    // ContactCoachingTips streams
    // ================================
    public static readonly string ContactCoachingTipsStream = "ContactCoachingTipsStream";

    // ====================================
    // CallSyncNotify stream
    // ====================================
    public static readonly string CallSyncNotifyStream = "CallSyncNotifyStream";

    // ===================================
    // CallingAPI websocket streams
    // ====================================
    public static readonly string SignalMessageStream = "SignalMessageStream";
    /// <summary>
    /// Each value in this class must stay unique. Two fields sharing a string would silently merge
    /// two streams into one key.
    /// </summary>
    public static readonly string VoicemailSuccessStream = "VoicemailSuccessStream";

    // =========================================================
    // CTI (Call Telephony Integration) universal event stream
    //
    // Per-adapter streams (VoIP.ms / Five9 / ThreeCX / Bot /
    // RocketVC webhooks) plus the global stream the call
    // notification engine reacts to.
    //
    // Every CTI adapter publishes both: its per-adapter stream
    // (for monitoring / debugging / segregation) and this shared
    // universal stream (the call notification engine consumes
    // this once so it doesn't need to know every CTI platform
    // exists). Mirrors AWS api/Constants/StreamNames.cs.
    //
    // Publisher: BaseCtiService.PublishCtiEventAsync — every CTI
    //            service (VoIP.ms, Five9, ThreeCX, Bot, RocketVC)
    //            extends BaseCtiService and gets automatic dual
    //            publishing for free
    // Consumer:  CtiEventService in CallingAPI reads this stream,
    //            inserts the raw CtiEvent row, and triggers the
    //            existing downstream actions.
    // =========================================================
    public static readonly string CtiEventStream = "CtiEventMessage";

    // RECORDED StreamName
    public static readonly string RecordedCallSyncStream = "RecordedCallSyncMesage";

    // =========================================================
    // Per-CTI streams for monitoring / debugging / segregation
    // =========================================================
    public static readonly string CtiEventVoipStream = "cti-events:voip";
    /// <summary>
    /// These share the "cti-events:" prefix, but the universal CtiEventStream is "CtiEventMessage".
    /// A prefix match on "cti-events:" therefore catches only the per-adapter streams.
    /// </summary>
    public static readonly string CtiEventFive9Stream = "cti-events:five9";
    /// <summary>
    /// Redis keys are case-sensitive. "cti-events:threecx" here and any "ThreeCX" spelling
    /// elsewhere would name different streams.
    /// </summary>
    public static readonly string CtiEventThreeCXStream = "cti-events:threecx";
    /// <summary>
    /// This is a separate key from the universal stream. Per the note above, an adapter that writes
    /// only here is not seen by the consumer of CtiEventStream.
    /// </summary>
    public static readonly string CtiEventBotStream = "cti-events:bot";
    /// <summary>
    /// A new adapter needs its own entry in this group, and it must still also publish to
    /// CtiEventStream.
    /// </summary>
    public static readonly string CtiEventRocketVcStream = "cti-events:rocketvc";

    // =================
    // SYSTEM ALERT
    // ==================
    public static readonly string SystemAlertStream = "RPSystemAlertMessage";

    // ================
    // CALL RECORDING
    // ================
    public static readonly string AudioStream = "AudioStreamMessage";

    // ================
    // TRANSCRIPTION
    // ================
    public static readonly string FinalTranscriptionStream = "FinalTranscriptionMessage";

    /// <summary>
    /// This is distinct from FinalTranscriptionStream and is not in BroadcastStreams.All.
    /// IsBroadcastStream("CompleteTranscriptionMessage") returns false.
    /// </summary>
    public static readonly string CompleteTranscriptionStream = "CompleteTranscriptionMessage";

    // =============
    // BOOKMARKS
    // =============
    public static readonly string BookmarksTriggerStream = "BookmarkTriggerMessage";

    // CALL RECORDING BLOB

    public static readonly string BlobCompletionStream = "BlobCompletionMessage";

    /// <summary>
    /// AI SUMMARY DATA
    /// </summary>
    public static readonly string AiSummarySyncStream = "AISummarySyncMessage";

    /// <summary>
    /// The request and sync streams differ only in the middle word. The values use "AISummary"
    /// while the fallback below uses "AiSummary". Casing is part of the Redis key, so the exact
    /// spelling has to match on both ends.
    /// </summary>
    public static readonly string AiSummaryRequestStream = "AISummaryRequestMessage";

    /// <summary>
    /// Stream for AI bookmark detection of bookmark words and sentence in transcription
    /// </summary>
    public static readonly string AIBookmarkDetectionStream = "AIBookmarkDetectionStreamMessage";

    /// <summary>
    /// Fallback stream for AI summary extraction when metadata is unavailable
    /// Used by ExtendedAiSummaryServiceV2 background service to check recordings
    /// in Storage container for message key retrieval and AI summary sync
    /// </summary>
    public static readonly string AiSummaryFallbackStream = "AiSummaryFallbackStream";

    /// <summary>
    /// Stream for Contact Briefing generation requests
    /// Used by ContactBriefingController (producer) and ContactBriefingProcessorService (consumer)
    /// </summary>
    public static readonly string ContactBriefingGenerationStream = "ContactBriefingGenerationMessage";

    // ================
    // EMAIL
    // ================
    public static readonly string EmailRequestStream = "EmailRequestStream";

    // ================
    // CALL EVENT PROCESSING
    // ================
    public static readonly string CallEventStream = "call-events";

    /// <summary>
    /// Stream for call status events (Ringing, Connected, Disconnected, etc.)
    /// Separate from call-events to support real-time connection state monitoring
    /// </summary>
    public static readonly string CallStatusStream = "call-status-events";

    // ================
    // TRANSCRIPT EVENT PROCESSING
    // ================
    public static readonly string TranscriptEventStream = "transcript-events";

    // ================
    // AI INSIGHT EVENT PROCESSING
    // ================
    public static readonly string AIInsightEventStream = "ai-insight-events";


    // ================
    // BOOKMARK EVENT PROCESSING
    // ================
    public static readonly string BookmarkEventStream = "bookmark-events";

    /// <summary>
    /// Stream for Bookmark Action execution audit/event tracking
    /// Records every action execution (email, CRM sync, API, etc.) for distributed tracking
    /// </summary>
    public static readonly string BookmarkActionStream = "bookmark-action-events";

    /// <summary>
    /// Stream for bookmark CRM sync messages destined for the post-call CRM sync service
    /// (HubSpot/Salesforce Notes + Tasks). Consumed by SalesforceCrmSync/HubspotCrmSync*.
    /// Distinct from BookmarkActionStream which carries audit events.
    /// </summary>
    public static readonly string BookmarkCRMStream = "bookmark-crm-events";

    /// <summary>
    /// Redis set key tracking call IDs with active recording streams.
    /// IntegratedPlatformApi scans this registry on startup to recover Recording Insights toggle state.
    /// </summary>
    public static readonly string ActiveAudioStreamsRegistry = "registry:active-audio-streams";

    /// <summary>
    /// Redis set key tracking call IDs with active transcript streams.
    /// IntegratedPlatformApi scans this registry on startup to recover Analyze & Coach toggle state.
    /// </summary>
    public static readonly string ActiveTranscriptStreamsRegistry = "registry:active-transcript-streams";

    /// <summary>
    /// Transactional integration OUTBOX (business-event journal). One event per reached business
    /// moment, published only AFTER the underlying call/transcript data is durably accepted.
    /// Consumed exclusively by the transactional integration orchestrator.
    /// MAXLEN ~100000.
    /// </summary>
    public static readonly string IntegrationBusinessEventsStream = "integration-business-events";

    /// <summary>
    /// Persistent work queue of one row per (BusinessEvent x integration target). Consumed in a
    /// consumer GROUP by the integration worker, which writes the delivery-attempt evidence.
    /// Termination-critical: must never be XTRIMmed while a row is still queued/retry_wait/in_flight.
    /// </summary>
    public static readonly string IntegrationJobsStream = "integration-jobs";

    /// <summary>
    /// INERT in the first implementation: emitted ONLY if a pipeline
    /// fault can make a business event permanently impossible to leave in the outbox. NEVER emitted
    /// for a normal consumer group with healthy batch actions.
    /// </summary>
    public static readonly string IntegrationDlqStream = "integration-dlq";

    /// <summary>
    /// True for streams that must never be TTL-expired / MAXLEN-trimmed on completion (termination-
    /// critical durable queues). Add new persistent work queues here.
    /// </summary>
    public static bool IsPersistentWorkQueue(string streamName) =>
        streamName == IntegrationJobsStream || streamName == IntegrationBusinessEventsStream || streamName == IntegrationDlqStream;
}
