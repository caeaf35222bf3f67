namespace CYVITIX.Services.Messaging.Constants;

public class TelephonyEventName
{
    ///  Bot Api events
    public static string BotConversation { get; set; } = "BotConversation";
    
    /// <summary>
    /// Name given to status updates received as webhooks from Five9 telephony
    /// </summary>
    public static string Five9CallStatus { get; set; } = "Five9CallStatus";

    /// <summary>
    /// Name given to call status updates received as webhooks from Voip.ms cti service
    /// </summary>
    public static string CallStatus { get; set; } = "CallStatusEvent";

    /// <summary>
    /// Name given to events for when recorded calls received as webhooks from Voip.ms cti service
    /// Use to get audio and megadata from the cti server
    /// </summary>
    public static string CallRecorded { get; set; } = "CallRecorded";

    /// <summary>
    /// Name given to events for when recorded voicemails received as webhooks from Voip.ms cti service
    /// Use to get audio and megadata from the cti server
    /// </summary>
    public static string Voicemail { get; set; } = "Voicemail";

    /// <summary>
    /// Name given to custom events for notifying start and stop recordings and VM trigger
    /// </summary>
    public static string Custom { get; set; } = "Custom";

    /// <summary>
    /// Name given to events when extention dialed or forwarded
    /// </summary>
    public static string ExtentionDialed { get; set; } = "ExtentionDialed";

    /// <summary>
    /// Name given to events during pause of recording for reaction on during hold etc
    /// </summary>
    public static string RecordingOnPause { get; set; } = "RecordingOnPause";

    /// <summary>
    /// Name given to events during start recording after pausing for reaction on during hold/resume etc
    /// </summary>
    public static string RecordingOnResume { get; set; } = "RecordingOnResume";

    /// <summary>
    /// Name given to call status updates received as webhooks from ThreeCX telephony
    /// </summary>
    public static string ThreeCXCallStatus { get; set; } = "ThreeCXCallStatus";

    /// <summary>
    /// Name given to meeting-completed events received from RocketVC
    /// </summary>
    public static string RocketVcMeetingCompleted { get; set; } = "RocketVcMeetingCompleted";

    // =================================================================
    // API 2.0 names. Kept SEPARATE from the legacy names so the forked
    // 2.0 native sources (Api/ExtensionV2/*, CallEventsV2) can be
    // deleted WITHOUT touching the legacy handlers above. Producer and
    // consumer share these constants, so 2.0 events still flow through
    // the same typed pipeline as legacy events.
    // =================================================================

    /// <summary>
    /// Api2 Call Status Update event (the API 2.0 counterpart of "CallStatusEvent")
    /// </summary>
    public static string CallV2Status { get; set; } = "CallV2StatusEvent";

    /// <summary>
    /// Api2 Extension Dialed event (counterpart of "ExtentionDialed")
    /// </summary>
    public static string ExtentionV2Dialed { get; set; } = "ExtentionV2DialedEvent";

}
