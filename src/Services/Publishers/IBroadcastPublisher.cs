using CYVITIX.Services.Messaging.Models.PublishStream;
using CYVITIX.Services.Messaging.Services;

namespace CYVITIX.Services.Messaging.Services.Publishers;

/// <summary>
/// Interface for broadcasting live data to consumers (monitoring systems)
/// </summary>
public interface IBroadcastPublisher
{
    /// <summary>
    /// Publish audio stream for live monitoring
    /// </summary>
    /// <param name="message">Audio stream message</param>
    /// <param name="cancellationToken">Cancellation token to stop the operation</param>
    /// <returns>True if published successfully</returns>
    Task<bool> PublishAudioAsync(AudioStreamMessage message, CancellationToken cancellationToken = default);

    /// <summary>
    /// Publish final transcription for live monitoring
    /// </summary>
    /// <param name="message">Transcript message</param>
    /// <param name="cancellationToken">Cancellation token to stop the operation</param>
    /// <returns>True if published successfully</returns>
    Task<bool> PublishTranscriptAsync(FinalTranscriptionMessage message, CancellationToken cancellationToken = default);

    /// <summary>
    /// Publish bookmark trigger for recording
    /// </summary>
    /// <param name="message">Bookmark trigger message</param>
    /// <param name="cancellationToken">Cancellation token to stop the operation</param>
    /// <returns>True if published successfully</returns>
    Task<bool> PublishBookmarkAsync(BookmarkTriggerMessage message, CancellationToken cancellationToken = default);

    /// <summary>
    /// Generic publish method for any message type
    /// </summary>
    /// <typeparam name="T">Message type</typeparam>
    /// <param name="streamName">Target stream name</param>
    /// <param name="message">Message to publish</param>
    /// <param name="cancellationToken">Cancellation token to stop the operation</param>
    /// <returns>True if published successfully</returns>
    Task<bool> PublishAsync<T>(string streamName, T message, CancellationToken cancellationToken = default) where T : class;
}
