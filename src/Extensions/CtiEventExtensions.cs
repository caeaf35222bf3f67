using CYVITIX.Service.Base.Models.CallFlow;
using CYVITIX.Services.Messaging.Models.PublishStream;

namespace CYVITIX.Services.Messaging.Extensions;

/// <summary>
/// Extension methods for CtiEventMessage
/// Used to bridge messaging layer with service-base flow types
/// </summary>
public static class CtiEventExtensions
{
    /// <summary>
    /// Converts a CtiEventMessage into a flow progress event
    /// </summary>
    /// <param name="ctiEvent">CtiEventMessage</param>
    public static FlowProgressEvent ToFlowProgress(this CtiEventMessage ctiEvent)
    {
        if (ctiEvent == null) return null!;

        var progressStatus = ctiEvent.CallStatus.ToProgressStatus();

        return new FlowProgressEvent
        {
            ProgressStatus = progressStatus,
            Timestamp = (ctiEvent.EventTimestamp != default ? ctiEvent.EventTimestamp : ctiEvent.Timestamp).ToString("o"),
            SequenceNumber = ctiEvent.SequenceNumber ?? default,
            SipResponseCode = ctiEvent.SipResponseCode
        };
    }

    public static string ToProgressStatus(this string callStatus)
    {
        if (string.IsNullOrWhiteSpace(callStatus))
            return "created";

        return callStatus.ToLowerInvariant() switch
        {
            "connected" => "ringing",
            "callconnected" => "ringing",
            "callrouted" => "ringing",
            // Ringing variants
            "ringing" => "ringing",
            "progress" => "ringing",
            // Busy
            "busy" => "busy",
            // No answer
            "no-answer" => "no-answer",
            // Voicemail
            "voicemail" => "voicemail",
            // Answered / in-progress variants
            "answered" => "in-progress",
            "answer" => "in-progress",
            "accepted" => "in-progress",
            "in-progress" => "in-progress",
            // Completed variants
            "callended" => "completed",
            "agentended" => "completed",
            "hangup" => "completed",
            "completed" => "completed",
            // Failure variants
            "failed" => "failed",
            // Canceled
            "canceled" => "canceled",
            // Fallback: Created
            _ => "created"
        };
    }
}
