/*
 * Runs queue and topic clients, built through the accessor delegates that ConfigureMessagingClient
 * registers, against a Service Bus namespace. The tests cover entity creation and sending single,
 * batched and scheduled messages. They also cover receiving by pull or through a subscribed
 * handler, deletion, and the exception a send raises when its entity does not exist. Queues and
 * topics get GUID-suffixed names, so tests do not collide, and each test deletes what it created.
 */
using System.Diagnostics;
using Azure.Messaging.ServiceBus.Administration;
using CYVITIX.Services.Messaging.Models;
using CYVITIX.Services.Messaging.Models.PublishStream.SfSync;
using CYVITIX.Services.Messaging.Services;
using Microsoft.Azure.ServiceBus;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CYVITIX.Services.Messaging.Tests;

/// <summary>
/// Queue and topic jobs through ConfigureMessagingClient, against the Service Bus namespace named by
/// SERVICEBUS_CONNECTION_STRING (tests/run.sh starts the stand-in under stubs/servicebus for it).
/// </summary>
public class ServiceBusTests
{
    /// <summary>
    /// The connection string comes from the environment variable, falling back to a fixed
    /// development-emulator string when it is unset.
    /// </summary>
    private static readonly ServiceBusConfiguration Configuration = new()
    {
        ConnectionString = Environment.GetEnvironmentVariable("SERVICEBUS_CONNECTION_STRING")
            ?? "Endpoint=sb://127.0.0.1:5380/;SharedAccessKeyName=RootManageSharedAccessKey;SharedAccessKey=c3RhbmQtaW4=;UseDevelopmentEmulator=true"
    };

    /// <summary>
    /// Built once for the class; the registered accessors are delegates that create a new client on
    /// each call.
    /// </summary>
    private static readonly IServiceProvider Services = BuildServices();

    private static IServiceProvider BuildServices()
    {
        var services = new ServiceCollection().AddLogging();
        services.ConfigureMessagingClient();
        return services.BuildServiceProvider();
    }

    private static ILogger Logger => Services.GetRequiredService<ILoggerFactory>().CreateLogger<ServiceBusTests>();

    /// <summary>
    /// The accessor's result is cast to the Azure queue client to reach queue-specific members such
    /// as QueueDeleteAsync.
    /// </summary>
    private static AzureQueueMessageClient Queue(string name) =>
        (AzureQueueMessageClient)Services.GetRequiredService<QueueMessageServiceAccessor>()(Configuration, name, Logger);

    /// <summary>
    /// Without a subscription name the client only publishes to the topic; with one it also reads
    /// from that subscription.
    /// </summary>
    private static AzureTopicMessageClient Topic(string name, string? subscription = null) =>
        (AzureTopicMessageClient)Services.GetRequiredService<TopicMessageServiceAccessor>()(Configuration, name, Logger, subscription);

    private static string Name(string kind) => $"{kind}-{Guid.NewGuid():N}";

    private static SFTaskSyncRequestMessage Message(string callRecordId) => new() { CallRecordId = callRecordId, TenantCode = "acme" };

    /// <summary>
    /// Pulls repeatedly, asking only for the number still missing, until the expected count arrives
    /// or 15 s pass. It returns whatever it has, so a shortfall shows in the assertion.
    /// </summary>
    private static async Task<List<string>> ReceiveCallIdsAsync(IMessageClient client, int expected)
    {
        var received = new List<string>();
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (received.Count < expected && DateTime.UtcNow < deadline)
        {
            // A single receive may return fewer messages than asked for, or none.
            received.AddRange((await client.ReceiveAsync<SFTaskSyncRequestMessage>(expected - received.Count)).Select(m => m!.CallRecordId));
        }
        return received;
    }

    /// <summary>
    /// Registers a handler that counts calls and records the first CallRecordId, then keeps waiting
    /// so that a redelivered message would push the count above 1.
    /// </summary>
    private static async Task<(string CallRecordId, int Calls)> SubscribeOnceAsync(IMessageClient client)
    {
        var calls = 0;
        // RunContinuationsAsynchronously keeps the test's continuation off the handler's thread,
        // so the handler returns without running test code.
        var first = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.Subscribe<SFTaskSyncRequestMessage>((message, _) =>
        {
            Interlocked.Increment(ref calls);
            first.TrySetResult(message.CallRecordId);
            return Task.CompletedTask;
        }, _ => Task.CompletedTask);
        var callRecordId = await first.Task.WaitAsync(TimeSpan.FromSeconds(15));
        await Task.Delay(TimeSpan.FromSeconds(7)); // past the stand-in's 5 s lock: an uncompleted message would come again
        return (callRecordId, calls);
    }

    [Fact]
    public async Task Queue_CreateSendReceiveSubscribeAndDelete()
    {
        var name = Name("queue");
        var admin = new ServiceBusAdministrationClient(Configuration.ConnectionString);
        var queue = Queue(name);

        // Calling EnsureCreatedAsync again on an existing queue must not fail, as the second call
        // shows.
        await queue.EnsureCreatedAsync();
        await queue.SendMessageAsync(Message("one"));
        await queue.EnsureCreatedAsync();
        await queue.SendMessagesAsync(new[] { Message("two"), Message("three") });

        // Without a count, ReceiveAsync returns one message, or null when none arrives.
        Assert.Equal("one", (await queue.ReceiveAsync<SFTaskSyncRequestMessage>())!.CallRecordId);
        Assert.Equal(new[] { "two", "three" }, await ReceiveCallIdsAsync(queue, 2));

        // A second client on the same queue does the subscribing and is disposed once the check is
        // done.
        var subscriber = Queue(name);
        await queue.SendMessageAsync(Message("handled"));
        // Exactly one handler call shows the message is completed after the handler returns and is
        // not delivered again.
        Assert.Equal(("handled", 1), await SubscribeOnceAsync(subscriber));
        await subscriber.DisposeAsync();

        await queue.QueueDeleteAsync();
        Assert.False(await admin.QueueExistsAsync(name));
    }

    [Fact]
    public async Task Queue_ScheduledMessageArrivesAtItsTimeAndNotBefore()
    {
        var queue = Queue(Name("queue"));
        await queue.EnsureCreatedAsync();
        var watch = Stopwatch.StartNew();

        // Scheduled 3 s ahead; receiving it no sooner than 2.5 s after the start shows it was held
        // until its time.
        await queue.SendScheduleMessageAsync(Message("later"), DateTime.UtcNow.AddSeconds(3));

        Assert.Equal("later", (await queue.ReceiveAsync<SFTaskSyncRequestMessage>())!.CallRecordId);
        Assert.InRange(watch.Elapsed, TimeSpan.FromSeconds(2.5), TimeSpan.FromSeconds(10));
        await queue.QueueDeleteAsync();
    }

    [Fact]
    public async Task Topic_EverySubscriptionGetsEachMessage_SentScheduledOrHandled()
    {
        var topicName = Name("topic");
        var admin = new ServiceBusAdministrationClient(Configuration.ConnectionString);
        var publisher = Topic(topicName);
        // first and second are subscriptions on one topic, and each must receive every published
        // message on its own.
        var first = Topic(topicName, "first");
        var second = Topic(topicName, "second");
        await publisher.EnsureCreatedAsync();
        await first.EnsureCreatedAsync();
        await second.EnsureCreatedAsync();

        await publisher.SendMessageAsync(Message("one"));
        // Ensuring an existing subscription again must leave the messages already waiting in it
        // untouched.
        await first.EnsureCreatedAsync();
        await publisher.SendMessagesAsync(new[] { Message("two"), Message("three") });
        await publisher.SendScheduleMessageAsync(Message("scheduled"), DateTime.UtcNow.AddSeconds(1));

        Assert.Equal("one", (await first.ReceiveAsync<SFTaskSyncRequestMessage>())!.CallRecordId);
        Assert.Equal(new[] { "two", "three", "scheduled" }, await ReceiveCallIdsAsync(first, 3));
        // second has read nothing yet, so it still holds all four messages, the scheduled one
        // included.
        Assert.Equal(new[] { "one", "two", "three", "scheduled" }, await ReceiveCallIdsAsync(second, 4));
        Assert.Null(await first.ReceiveAsync<SFTaskSyncRequestMessage>()); // completed: nothing comes back once the 5 s locks end

        // This subscription is created after the earlier sends, so the first message its handler
        // sees is "handled".
        var handler = Topic(topicName, "handled");
        await handler.EnsureCreatedAsync();
        await publisher.SendMessageAsync(Message("handled"));
        Assert.Equal(("handled", 1), await SubscribeOnceAsync(handler));
        await handler.DisposeAsync();

        // Deleting the topic also removes its subscriptions; only the topic's absence is checked.
        await publisher.TopicDeleteAsync();
        Assert.False(await admin.TopicExistsAsync(topicName));
    }

    [Fact]
    public async Task Send_ToAMissingQueueOrTopic_FailsToTheCaller()
    {
        // These entities are never created, so every send form must surface
        // MessagingEntityNotFoundException to the caller.
        foreach (var client in new IMessageClient[] { Queue(Name("queue")), Topic(Name("topic")) })
        {
            await Assert.ThrowsAsync<MessagingEntityNotFoundException>(() => client.SendMessageAsync(Message("lost")));
            await Assert.ThrowsAsync<MessagingEntityNotFoundException>(() => client.SendMessagesAsync(new[] { Message("lost") }));
            await Assert.ThrowsAsync<MessagingEntityNotFoundException>(() => client.SendScheduleMessageAsync(Message("lost"), DateTime.UtcNow.AddMinutes(1)));
        }
    }
}
