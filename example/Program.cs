// Wires the messaging library as a calling service does, then runs a stream producer and consumer
// through a consumer group and registers a call. Usage: dotnet run --project example [redis-connection-string]
using CYVITIX.Services.Messaging.Constants;
using CYVITIX.Services.Messaging.Dtos;
using CYVITIX.Services.Messaging.Services;
using Microsoft.Extensions.DependencyInjection;

// Builds a service provider with logging and pooled Redis, then runs one call's transcript stream
// end to end. It creates a consumer group, publishes two coaching tips, reads them as one
// consumer, and deserializes and acknowledges each. It then registers the call in the
// active-streams registry, prints the count, unregisters the call and deletes the stream.
var connectionString = args.Length > 0 ? args[0] : "localhost:6379";
var services = new ServiceCollection()
    .AddLogging()
    .AddRedisConnectionPooling(connectionString)
    .BuildServiceProvider();

using var scope = services.CreateScope();
// The client comes from a scope that the using declaration disposes when the program ends.
var client = scope.ServiceProvider.GetRequiredService<IRedisMessageClientWithPooling>();
var callId = Guid.NewGuid().ToString("N");
var stream = StreamNames.GetTranscriptStreamName(callId);
var group = StreamNames.GetTranscriptConsumerGroup("example");

// The group is created at the new-messages position, so tips published before this line would
// never reach the read below.
await client.CreateConsumerGroupAsync(stream, group);
await client.PublishToStreamAsync(stream, group, new CoachingTipDto { TipType = "AI", Title = "Greeting", Content = "Open with the customer's name" });
await client.PublishToStreamAsync(stream, group, new CoachingTipDto { TipType = "AI", Title = "Next step", Content = "Offer a follow-up call" });

// A single non-blocking read of up to ten new entries, so both tips come back in one pass.
foreach (var message in await client.ReadStreamMessagesAsync(stream, group, "example-consumer"))
{
    var tip = await client.DeserializeMessageAsync<CoachingTipDto>(message.Message);
    Console.WriteLine($"Read {message.MessageId}: {tip.Title} - {tip.Content}");
    // Acknowledging by the id returned from the read removes the entry from the group's pending
    // list.
    await client.AcknowledgeMessageAsync(stream, group, message.MessageId);
}

// This manager is resolved from the root provider rather than from the scope used for the client.
var calls = services.GetRequiredService<IPerCallStreamManager>();
await calls.RegisterStreamAsync(StreamNames.ActiveTranscriptStreamsRegistry, callId);
Console.WriteLine($"Active calls: {await calls.GetActiveCallCountAsync(StreamNames.ActiveTranscriptStreamsRegistry)}");

await calls.UnregisterStreamAsync(StreamNames.ActiveTranscriptStreamsRegistry, callId);
await calls.DeleteStreamAsync(stream);
