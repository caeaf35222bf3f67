using Newtonsoft.Json;
using StackExchange.Redis;
using CYVITIX.Services.Messaging.Models;

namespace CYVITIX.Services.Messaging.Services;

public interface IRedisMessageClient
{
    /// <summary>
    /// Gets subscriber
    /// </summary>
    /// <returns></returns>
    ISubscriber GetSubscriber();

    /// <summary>
    /// Gets database
    /// </summary>
    IDatabase GetDatabase();

    /// <summary>
    /// Publish a message to a channel with optional data payload
    /// </summary>
    long? Publish<T>(string channel, T data) where T : class;

    /// <summary>
    /// Publishes a message to a channel asynchronously.
    /// </summary>
    /// <typeparam name="T">The type of the data to be published.</typeparam>
    /// <param name="channel">The channel to which the message will be published.</param>
    /// <param name="data">The data to be published.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the number of subscribers that received the message.</returns>
    Task<long> PublishAsync<T>(string channel, T data) where T : class;

    /// <summary>
    /// Publishes a message to a channel asynchronously.
    /// </summary>
    /// <typeparam name="T">The type of the data to be published.</typeparam>
    /// <param name="channel">The channel to which the message will be published.</param>
    /// <param name="data">The data to be published.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the number of subscribers that received the message.</returns>
    Task<long> Publish<T>(string channel, IEnumerable<T> data) where T : class;

    /// <summary>
    /// Publish data to a stream with a specified consumer group name
    /// </summary>
    bool PublishToStream<T>(string streamName, string consumerGroupName, T data) where T : class;

    /// <summary>
    /// Published message to a Redis Stream.
    /// </summary>
    Task<bool> PublishToStreamAsync<T>(string streamName, T data) where T : class;

    /// <summary>
    /// Publishes to stream asynchronous.
    /// </summary>
    Task<bool> PublishToStreamAsync<T>(string streamName, string consumerGroupName, T data) where T : class;
}
