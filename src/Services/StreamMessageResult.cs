/*
 * Pairs a message identifier string with a Redis stream entry as a result.
 */
namespace CYVITIX.Services.Messaging.Services;

public class StreamMessageResult
{
    public string MessageId { get; set; } = string.Empty;
    public StackExchange.Redis.StreamEntry Message { get; set; }
}
