/*
 * Contract for a message client that sends single, batched or scheduled messages, subscribes
 * handlers, receives messages and has an EnsureCreatedAsync step.
 */
using CYVITIX.Services.Messaging.Models;

namespace CYVITIX.Services.Messaging.Services;

public interface IMessageClient
{
    Task SendScheduleMessageAsync<T>(T item, DateTime scheduleTime) where T : class, IMessage;

    Task SendMessageAsync<T>(T item) where T : class, IMessage;

    Task SendMessagesAsync<T>(IEnumerable<T> items) where T : class, IMessage;

    void Subscribe<T>(Func<T, CancellationToken, Task> handler, Func<Exception, Task> exceptionHandler)
        where T : class, IMessage;

    /// <summary>
    /// The receive methods do not require T to implement IMessage, unlike the send and subscribe
    /// methods.
    /// </summary>
    Task<T?> ReceiveAsync<T>();
    
    Task<IEnumerable<T?>> ReceiveAsync<T>(int maxMessageCount);

    Task EnsureCreatedAsync();
}
