/*
 * Holds the data used to sync a call to SF and to track when that call is ready. CallSyncState
 * collects readiness flags and an accumulated SFSyncPayload for one call record, and
 * ToSyncRequestMessage turns it into an SFTaskSyncRequestMessage that carries that payload and
 * those flags. SyncReadinessFlags decides readiness: the call must be completed, and each
 * dependent step (recording, transcription, AI summary, bookmarks) must be processed unless it is
 * marked not applicable. SyncStateUpdate describes one SyncEventType event, with an optional
 * payload and skip flags.
 */
using System;
using System.Collections.Generic;
using CYVITIX.Services.Messaging.Models.PublishStream.SfSync;

namespace CYVITIX.Services.Messaging.Models.PublishStream.SfSync
{
    /// <summary>
    /// Payload for SF call synchronization
    /// </summary>
    public class SFSyncPayload
    {
        public string CallRemoteId { get; set; } = string.Empty;
        public string CallDirection { get; set; } = string.Empty;
        public string CallStatus { get; set; } = string.Empty;
        public string CallOutcome { get; set; } = string.Empty;
        public string CallMedium { get; set; } = string.Empty;
        public string ActivityType { get; set; } = string.Empty;
        public int CallDurationInSeconds { get; set; }
        /// <summary>
        /// Nullable, so a missing start time stays null rather than becoming DateTime.MinValue.
        /// </summary>
        public DateTime? CallStartTime { get; set; }
        public string CalleeId { get; set; } = string.Empty;
        public string CalleeType { get; set; } = string.Empty;
        public string CalleeRemoteId { get; set; } = string.Empty;
        public string CustomerPhone { get; set; } = string.Empty;
        public string CalleeName { get; set; } = string.Empty;
        public string AgentPhone { get; set; } = string.Empty;
        public string AgentEmail { get; set; } = string.Empty;
        public string AgentSalesforceId { get; set; } = string.Empty;
        public string AgentDisplayName { get; set; } = string.Empty;
        public string CallDetailsUrl { get; set; } = string.Empty;
        public string RecordingUrl { get; set; } = string.Empty;
        public string ConversationSummary { get; set; } = string.Empty;
        public string Sentiment { get; set; } = string.Empty;
        public string CoachingTips { get; set; } = string.Empty;
        public string LeadingTopics { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;
        /// <summary>
        /// Starts as an empty list, so callers can add bookmarks without a null check.
        /// </summary>
        public List<SFBookmarkPayload> Bookmarks { get; set; } = new();
        public string ExistingTaskRemoteId { get; set; } = string.Empty;
    }

    /// <summary>
    /// Bookmark payload for sync
    /// </summary>
    public class SFBookmarkPayload
    {
        public string Id { get; set; } = string.Empty;
        public string RemoteId { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public string TranscriptionJson { get; set; } = string.Empty;
        public string ActionRefId { get; set; } = string.Empty;
        public string BookmarkDefinitionId { get; set; } = string.Empty;
    }

    /// <summary>
    /// Message consumed from messaging stream to update call sync state
    /// </summary>
    public class SFTaskSyncRequestMessage: IMessage
    {
        /// <summary>
        /// Each new message gets a fresh GUID string unless the property is set, so two messages
        /// for the same call record have different Ids.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string CallRecordId { get; set; } = string.Empty;
        public string TenantCode { get; set; } = string.Empty;
        public string UserId { get; set; } = string.Empty;
        public string? CorrelationToken { get; set; }
        public bool IsPackageInstall { get; set; }
        public string ApplicationUrl { get; set; } = string.Empty;
        public SFSyncPayload SyncPayload { get; set; } = new();
        public SyncReadinessFlags ReadinessFlags { get; set; } = new();
        /// <summary>
        /// Captured in UTC when the object is constructed; ToSyncRequestMessage replaces it with
        /// the state's own CreatedAt.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Starts at 1 for a message built directly; ToSyncRequestMessage sets it to the state's
        /// UpdateCount instead, which is 0 when no update has been counted.
        /// </summary>
        public int AggregatedEventCount { get; set; } = 1;
    }

    /// <summary>
    /// Event types that can update sync state
    /// </summary>
    public enum SyncEventType
    {
        CallCompleted,
        RecordingProcessed,
        TranscriptionProcessed,
        AiSummaryProcessed,
        BookmarksProcessed
    }

    /// <summary>
    /// Readiness flags indicating which processes have completed for a call
    /// </summary>
    public class SyncReadinessFlags
    {
        /// <summary>
        /// All completion flags start false, so a new instance is not ready for sync.
        /// </summary>
        public bool IsCallCompleted { get; set; } = false;
        public bool IsRecordingProcessed { get; set; } = false;
        public bool IsTranscriptionProcessed { get; set; } = false;
        public bool IsAiSummaryProcessed { get; set; } = false;
        public bool IsBookmarksProcessed { get; set; } = false;

        /// <summary>
        /// Every step starts as applicable, so readiness waits for all four steps to be processed
        /// until a step is marked not applicable.
        /// </summary>
        public bool RecordingApplicable { get; set; } = true;
        public bool TranscriptionApplicable { get; set; } = true;
        public bool AiSummaryApplicable { get; set; } = true;
        public bool BookmarksApplicable { get; set; } = true;

        /// <summary>
        /// Checks the call first, then each step in turn; a step blocks readiness only when it is
        /// applicable and not yet processed. Example: the call is completed, recording is not
        /// applicable and unprocessed, and transcription, summary and bookmarks are processed,
        /// which gives true; the same case with transcription unprocessed gives false.
        /// </summary>
        public bool IsReadyForSync
        {
            get
            {
                if (!IsCallCompleted) return false;
                if (RecordingApplicable && !IsRecordingProcessed) return false;
                if (TranscriptionApplicable && !IsTranscriptionProcessed) return false;
                if (AiSummaryApplicable && !IsAiSummaryProcessed) return false;
                if (BookmarksApplicable && !IsBookmarksProcessed) return false;
                return true;
            }
        }

        /// <summary>
        /// Marks the call and all four steps as done without touching the applicable flags, so
        /// IsReadyForSync returns true afterwards whatever those flags are.
        /// </summary>
        public void SetAllCompleted()
        {
            IsCallCompleted = true;
            IsRecordingProcessed = true;
            IsTranscriptionProcessed = true;
            IsAiSummaryProcessed = true;
            IsBookmarksProcessed = true;
        }

        /// <summary>
        /// Turns off all four steps and marks them processed but leaves IsCallCompleted alone, so
        /// readiness still waits for the call itself to complete.
        /// </summary>
        public void SetNoDependentProcesses()
        {
            RecordingApplicable = false;
            TranscriptionApplicable = false;
            AiSummaryApplicable = false;
            BookmarksApplicable = false;
            IsRecordingProcessed = true;
            IsTranscriptionProcessed = true;
            IsAiSummaryProcessed = true;
            IsBookmarksProcessed = true;
        }
    }

    /// <summary>
    /// Represents an update to be applied to call sync state
    /// </summary>
    public class SyncStateUpdate
    {
        public SyncEventType EventType { get; set; }
        /// <summary>
        /// Nullable, so an update can record an event without carrying payload data.
        /// </summary>
        public SFSyncPayload? PayloadUpdate { get; set; }
        public bool ForceAllFlagsTrue { get; set; }
        public bool SkipRecording { get; set; }
        public bool SkipTranscription { get; set; }
        public bool SkipAiSummary { get; set; }
        public bool SkipBookmarks { get; set; }
    }

    /// <summary>
    /// Cached state for a call being tracked for synchronization
    /// </summary>
    public class CallSyncState
    {
        public string CallRecordId { get; set; } = string.Empty;
        public string TenantCode { get; set; } = string.Empty;
        public string UserId { get; set; } = string.Empty;
        public string ApplicationUrl { get; set; } = string.Empty;
        public bool IsPackageInstall { get; set; }
        public SyncReadinessFlags Flags { get; set; } = new();
        public SFSyncPayload AccumulatedPayload { get; set; } = new();
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime LastUpdatedAt { get; set; } = DateTime.UtcNow;
        public int UpdateCount { get; set; }

        /// <summary>
        /// Copies the identifying fields into a new message. SyncPayload and ReadinessFlags refer
        /// to the same objects as this state, not copies, so later changes to the state show
        /// through the message. Id gets a new GUID and CorrelationToken stays null.
        /// </summary>
        public SFTaskSyncRequestMessage ToSyncRequestMessage()
        {
            return new SFTaskSyncRequestMessage
            {
                CallRecordId = CallRecordId,
                TenantCode = TenantCode,
                UserId = UserId,
                IsPackageInstall = IsPackageInstall,
                ApplicationUrl = ApplicationUrl,
                SyncPayload = AccumulatedPayload,
                ReadinessFlags = Flags,
                CreatedAt = CreatedAt,
                AggregatedEventCount = UpdateCount
            };
        }
    }
}
