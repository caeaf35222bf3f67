/*
 * Members get implicit values from 0 in declaration order, so inserting or reordering members
 * shifts the number of every later one.
 */
namespace CYVITIX.Services.Messaging.Integration;

/// <summary>Closed vocabulary of business moments stamped onto <see cref="BusinessEventMessage.EventType"/>.</summary>
public enum BusinessEventType
{
    CallStarted,
    CallAnswered,
    CallEnded,
    CallFailed,
    CallForwarded,
    CallDiverted,
    VoiceMailReceived,
    RecordingReady,
    TranscriptReady,
    AiSummaryReady,
    SmsReceived,
    SmsSent,
    ContactCreated,
    ContactUpdated,
    BookmarkTriggered,
    SystemAlert,
    CrmSyncRequested,
    CrmSyncCompleted,
    CrmSyncFailed
}
