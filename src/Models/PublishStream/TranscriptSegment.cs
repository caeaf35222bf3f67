/*
 * Models one piece of transcribed speech with its speaker, time range, confidence and whether it
 * is final, plus a message that pairs such a segment with the call record it belongs to.
 */
using System;

namespace CYVITIX.Services.Messaging.Models.PublishStream
{
    /// <summary>
    /// Represents a transcript segment
    /// </summary>
    public class TranscriptSegment
    {
        /// <summary>
        /// Defaults to a new GUID string for each instance.
        /// </summary>
        public string Id { get; set; } = $"{Guid.NewGuid()}";
        public string Transcript { get; set; } = string.Empty;
        public string SpeakerName { get; set; } = string.Empty;
        public string SpeakerType { get; set; } = string.Empty;
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }
        public double Confidence { get; set; }
        public string Source { get; set; } = string.Empty;
        public bool IsFinal { get; set; }
    }

    /// <summary>
    /// Message for notifying that a new transcription is available
    /// </summary>
    public class TranscriptionSignalMessage
    {
        public string CallRecordId { get; set; }
        public TranscriptSegment Segment { get; set; }
    }
}
