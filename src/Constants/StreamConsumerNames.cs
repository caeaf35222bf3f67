/*
 * Consumer names for stream consumers, each string equal to its own field name, so every side of a
 * stream uses the same spelling.
 */
namespace CYVITIX.Services.Messaging.Constants;

public static class StreamConsumerNames
{
    /// <summary>
    /// These are static readonly rather than const, so referencing assemblies read the values at
    /// run time.
    /// </summary>
    public static readonly string AnalyticalRecordConsumer = "AnalyticalRecordConsumer";
    public static readonly string SfObjectSyncConsumer = "SfObjectSyncConsumer";
    public static readonly string ContactCoachingTipsConsumer = "ContactCoachingTipsConsumer";
    public static readonly string CallSyncNotifyConsumer = "CallSyncNotifyConsumer";
    public static readonly string SignalSyncQueueConsumer = "SignalSyncQueueConsumer";
    public static readonly string VoicemailSuccessConsumer = "VoicemailSuccessConsumer";
    public static readonly string TranscriptionSyncConsumer = "TranscriptionSyncConsumer";
}
