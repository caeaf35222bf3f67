namespace CYVITIX.Services.Messaging.Constants;

/// <summary>
/// Defines broadcast streams that fan out to all consumer groups.
/// Every consumer group receives every message on these streams.
/// </summary>
public static class BroadcastStreams
{
    /// <summary>
    /// Stream names that use broadcast semantics (fan-out to all consumer groups)
    /// </summary>
    public static readonly string Audio = StreamNames.AudioStream;

    /// <summary>
    /// This aliases FinalTranscriptionStream, not CompleteTranscriptionStream. IsBroadcastStream
    /// compares by value, so only "FinalTranscriptionMessage" counts as broadcast.
    /// </summary>
    public static readonly string Transcript = StreamNames.FinalTranscriptionStream;

    /// <summary>
    /// All reads these three fields, so it must stay declared after them. Static initializers run
    /// in text order, and an All moved above them would hold nulls.
    /// </summary>
    public static readonly string Bookmark = StreamNames.BookmarksTriggerStream;

    /// <summary>
    /// All broadcast stream names as an array
    /// </summary>
    public static readonly string[] All =
    [
        Audio,
        Transcript,
        Bookmark
    ];

    /// <summary>
    /// Checks if a stream name is a broadcast stream
    /// </summary>
    /// <param name="streamName">Stream name to check</param>
    /// <returns>True if this is a broadcast stream</returns>
    public static bool IsBroadcastStream(string streamName)
    {
        // Check if it matches static broadcast streams
        return streamName == Audio
            || streamName == Transcript
            || streamName == Bookmark;
    }
}
