namespace CYVITIX.Services.Messaging.Constants;

/// <summary>
/// Pub/sub topic names used across services.
/// </summary>
public static class MessagingTopicNames
{
    public static readonly string UserDisconnectTopic = "UserDisconnectTopic";
}
