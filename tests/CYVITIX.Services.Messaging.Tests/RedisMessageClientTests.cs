/*
 * Tests IRedisMessageClient against a live Redis, resolved from a fresh scope of the shared
 * TestRedis services. It checks pub/sub publishing of single objects and lists as JSON, and stream
 * publishing, including the field each entry uses and creating a group on demand. It also checks
 * the expiry rule that separates persistent work queues from other streams. Finally, each
 * AddRedisConnectionPooling overload must wire up every client on its configured database.
 */
using CYVITIX.Services.Messaging.Dtos;
using CYVITIX.Services.Messaging.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using StackExchange.Redis;
using StackExchange.Redis.Extensions.Core.Configuration;

namespace CYVITIX.Services.Messaging.Tests;

public class RedisMessageClientTests
{
    /// <summary>
    /// Resolves from a new scope each time, so the client also works when registered as scoped.
    /// </summary>
    private static IRedisMessageClient Client() =>
        TestRedis.Services.CreateScope().ServiceProvider.GetRequiredService<IRedisMessageClient>();

    private static CoachingTipDto Tip(string title) => new() { TipType = "AI", Title = title, Content = "c" };

    [Fact]
    public async Task Publish_SendsJsonToChannelSubscribers()
    {
        var client = Client();
        var channel = RedisChannel.Literal(TestRedis.Key("channel"));
        var received = new List<string>();
        var gotThree = new TaskCompletionSource();
        // The handler may run on other threads, so received is locked, and the task completes at
        // three messages: two single tips and one list.
        await client.GetSubscriber().SubscribeAsync(channel, (_, message) =>
        {
            lock (received)
            {
                received.Add(message.ToString());
                if (received.Count == 3) gotThree.TrySetResult();
            }
        });

        // The synchronous Publish returns how many subscribers got the message, here the single
        // one above.
        Assert.Equal(1, client.Publish(channel.ToString(), Tip("one")));
        await client.PublishAsync(channel.ToString(), Tip("two"));
        // An enumerable is sent as one JSON array message, not one per item, which is why three
        // messages are expected for four tips.
        await client.Publish(channel.ToString(), new[] { Tip("three"), Tip("four") }.AsEnumerable());
        await gotThree.Task.WaitAsync(TimeSpan.FromSeconds(5));

        // Single messages are told apart from the list by a leading '[' and sorted, so arrival
        // order does not matter.
        Assert.Equal(new[] { "one", "two" },
            received.Where(m => !m.StartsWith('[')).Select(m => JsonConvert.DeserializeObject<CoachingTipDto>(m)!.Title).Order());
        Assert.Equal(new[] { "three", "four" },
            JsonConvert.DeserializeObject<List<CoachingTipDto>>(received.Single(m => m.StartsWith('[')))!.Select(t => t.Title));
    }

    [Fact]
    public async Task PublishToStream_WritesJsonEntries_AndMakesTheGroupWhenMissing()
    {
        var client = Client();
        var database = client.GetDatabase();
        var plain = TestRedis.Key("stream");
        var grouped = TestRedis.Key("stream");

        Assert.True(await client.PublishToStreamAsync(plain, Tip("plain")));
        // The grouped overload creates the group when the stream or group is missing and reuses it
        // on the next call.
        Assert.True(await client.PublishToStreamAsync(grouped, "workers", Tip("first")));
        Assert.True(await client.PublishToStreamAsync(grouped, "workers", Tip("second")));
#pragma warning disable CS0618
        Assert.True(client.PublishToStream(grouped, "others", Tip("third")));
#pragma warning restore CS0618

        var entry = Assert.Single(await database.StreamRangeAsync(plain));
        // A publish without a group writes one field named "data" holding the object's JSON.
        Assert.Equal("data", entry.Values.Single().Name.ToString());
        Assert.Equal("plain", JsonConvert.DeserializeObject<CoachingTipDto>(entry.Values.Single().Value.ToString())!.Title);

        var groups = await database.StreamGroupInfoAsync(grouped);
        Assert.Equal(new[] { "others", "workers" }, groups.Select(g => g.Name).Order());
        // workers existed before all three grouped publishes, so it reads them all, including the
        // one sent for others. With a group, the entry's single field is named after that group
        // rather than "data".
        var read = await database.StreamReadGroupAsync(grouped, "workers", "c1", StreamPosition.NewMessages);
        Assert.Equal(new[] { "workers", "workers", "others" }, read.Select(e => e.Values.Single().Name.ToString()));
    }

    [Fact]
    public async Task PublishToStream_PersistentWorkQueuesLoseTheirTtl_OtherStreamsExpireIn12Hours()
    {
        var client = Client();
        var database = client.GetDatabase();
        // IntegrationJobsStream is a persistent work queue with a fixed name, so it is reset and
        // given a 5-minute expiry to see whether publishing removes it.
        var queue = Constants.StreamNames.IntegrationJobsStream;
        var other = TestRedis.Key("stream");
        await database.KeyDeleteAsync(queue);
        await database.StreamAddAsync(queue, "data", "{}");
        await database.KeyExpireAsync(queue, TimeSpan.FromMinutes(5));

        Assert.True(await client.PublishToStreamAsync(queue, Tip("job")));
        Assert.True(await client.PublishToStreamAsync(other, "group", Tip("other")));

        // Publishing to the work queue cleared its expiry, while the other stream got a 12-hour
        // one, checked to within a minute.
        Assert.Null(await database.KeyTimeToLiveAsync(queue));
        var ttl = await database.KeyTimeToLiveAsync(other);
        Assert.InRange(ttl!.Value, TimeSpan.FromHours(12) - TimeSpan.FromMinutes(1), TimeSpan.FromHours(12));
        await database.KeyDeleteAsync(queue);
    }

    [Fact]
    public async Task AddRedisConnectionPooling_EveryOverloadResolvesEveryClient_OnItsConfiguredDatabase()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Cache:ConnectionString"] = TestRedis.ConnectionString,
            ["Cache:Database"] = "3"
        }).Build();
        // Each overload is paired with the database it should land on; the RedisConfiguration form
        // sets no database and ends up on 0.
        var registrations = new (Action<IServiceCollection> Register, int Database)[]
        {
            (s => s.AddRedisConnectionPooling(configuration, "Cache"), 3),
            (s => s.AddRedisConnectionPooling(o => { o.ConnectionString = TestRedis.ConnectionString; o.Database = 4; }), 4),
            (s => s.AddRedisConnectionPooling(TestRedis.ConnectionString, o => o.Database = 5), 5),
            (s => s.AddRedisConnectionPooling(new RedisConfiguration { ConnectionString = TestRedis.ConnectionString }), 0)
        };

        foreach (var (register, databaseNumber) in registrations)
        {
            // A separate provider is built per overload, so each pool reflects only its own
            // registration.
            var scope = TestRedis.Build(register).CreateScope().ServiceProvider;
            var pool = scope.GetRequiredService<RedisConnectionPool>();
            Assert.True(scope.GetRequiredService<IRedisMessageClientWithPooling>().IsConnected());
            Assert.NotNull(scope.GetRequiredService<IPerCallStreamManager>());
            var stream = TestRedis.Key("registration");

            Assert.True(await scope.GetRequiredService<IRedisMessageClient>().PublishToStreamAsync(stream, Tip("x")));

            // The pool must report the configured number, and the stream written through
            // IRedisMessageClient must exist in that numbered database.
            Assert.Equal(databaseNumber, pool.GetDatabase().Database);
            Assert.True(await pool.GetConnection().GetDatabase(databaseNumber).KeyExistsAsync(stream));
        }
    }
}
