/*
 * Covers the pooled Redis client against a live server. It tests JSON key/value caching with
 * expiries, key scans limited to the pool's database, and set and sorted-set helpers. It also
 * tests consumer-group stream reads, acknowledgement and reclaiming, trimming of long streams, and
 * connection health. A separate non-parallel collection kills the server's client connections to
 * check that the pool replaces and disposes a dropped multiplexer.
 */
using System.Diagnostics;
using CYVITIX.Services.Messaging.Dtos;
using CYVITIX.Services.Messaging.Services;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using StackExchange.Redis;

namespace CYVITIX.Services.Messaging.Tests;

public class PooledClientTests
{
    /// <summary>
    /// Tips are the shared payload; Title is the field each test reads back after the JSON round
    /// trip.
    /// </summary>
    private static CoachingTipDto Tip(string title) => new() { TipType = "AI", Title = title, Content = "c" };

    [Fact]
    public async Task Cache_SetsGetsExpiresListsAndDeletesKeys()
    {
        var client = TestRedis.Client();
        var prefix = TestRedis.Key("cache");

        // SetAsync returns true on success; the form with a TimeSpan also sets an expiry, checked
        // below to be between 50 s and one minute.
        Assert.True(await client.SetAsync($"{prefix}:a", Tip("a")));
        Assert.True(await client.SetAsync($"{prefix}:b", Tip("b"), TimeSpan.FromMinutes(1)));

        Assert.Equal("a", (await client.GetAsync<CoachingTipDto>($"{prefix}:a"))!.Title);
        // A missing key yields null rather than an exception.
        Assert.Null(await client.GetAsync<CoachingTipDto>($"{prefix}:missing"));
        Assert.Equal(new[] { $"{prefix}:a", $"{prefix}:b" }, (await client.KeysAsync($"{prefix}:*")).Order());
        Assert.InRange((await client.GetDatabase().KeyTimeToLiveAsync($"{prefix}:b"))!.Value, TimeSpan.FromSeconds(50), TimeSpan.FromMinutes(1));
        // Key a was stored without an expiry; ExpireAsync adds one, which is why its TTL is no
        // longer null.
        Assert.True(await client.ExpireAsync($"{prefix}:a", TimeSpan.FromMinutes(2)));
        Assert.NotNull(await client.GetDatabase().KeyTimeToLiveAsync($"{prefix}:a"));
        Assert.True(await client.DelAsync($"{prefix}:a"));
        // Deleting reports whether the key existed: true the first time, false once it is gone.
        Assert.False(await client.DelAsync($"{prefix}:a"));
        Assert.Null(await client.GetAsync<CoachingTipDto>($"{prefix}:a"));
    }

    [Fact]
    public async Task KeysAsync_ScansOnlyThePoolsDatabase()
    {
        // A provider pinned to database 6 is built so that a key with the same prefix in database
        // 0 can show what KeysAsync leaves out.
        var provider = TestRedis.Build(s => s.AddRedisConnectionPooling(TestRedis.ConnectionString, o => o.Database = 6));
        var client = TestRedis.Client(provider);
        var prefix = TestRedis.Key("keys");
        await client.GetConnectionMultiplexer().GetDatabase(0).StringSetAsync($"{prefix}:other", "x");

        await client.SetAsync($"{prefix}:mine", Tip("mine"));

        // The database-0 key matches the pattern too, so getting back only the "mine" key shows
        // the scan stays in the pool's database.
        Assert.Equal(new[] { $"{prefix}:mine" }, await client.KeysAsync($"{prefix}:*"));
    }

    [Fact]
    public async Task Sets_AddRemoveAndListMembers_AndSortedSetsReadByScoreAndRemove()
    {
        var client = TestRedis.Client();
        // Same label as set, but TestRedis.Key makes it a separate key.
        var set = TestRedis.Key("set");
        var jsonSet = TestRedis.Key("set");
        var sortedSet = TestRedis.Key("zset");

        Assert.True(await client.SAddAsync(set, "call-1"));
        // SAddAsync and SRemAsync report whether membership changed: adding an existing member or
        // removing a missing one returns false.
        Assert.False(await client.SAddAsync(set, "call-1"));
        Assert.True(await client.SAddAsync(set, "call-2"));
        Assert.True(await client.SRemAsync(set, "call-2"));
        Assert.False(await client.SRemAsync(set, "call-2"));
        Assert.Equal(new[] { "call-1" }, await client.SMembersAsync<string>(set));
        // The member is stored as a JSON string; SMembersAsync<T> deserializes it for a DTO type,
        // while for string the stored text comes back as is.
        await client.SAddAsync(jsonSet, JsonConvert.SerializeObject(Tip("json")));
        Assert.Equal("json", Assert.Single(await client.SMembersAsync<CoachingTipDto>(jsonSet)).Title);

        var database = client.GetDatabase();
        await database.SortedSetAddAsync(sortedSet, new[] { new SortedSetEntry("a", 1), new SortedSetEntry("b", 2), new SortedSetEntry("c", 3) });
        // Score bounds are inclusive, so 1 to 2 returns a and b; with no bounds every remaining
        // member comes back in score order.
        Assert.Equal(new[] { "a", "b" }, (await client.GetSortedSetRangeByScoreAsync(sortedSet, 1, 2)).Select(e => e.Element.ToString()));
        Assert.True(await client.RemoveFromSortedSetAsync(sortedSet, "a"));
        Assert.False(await client.RemoveFromSortedSetAsync(sortedSet, "a"));
        Assert.Equal(new[] { "b", "c" }, (await client.GetSortedSetRangeByScoreAsync(sortedSet)).Select(e => e.Element.ToString()));
    }

    [Fact]
    public async Task SMembers_SeesTheCallIdsThatPerCallStreamManagerRegistered()
    {
        var registry = TestRedis.Key("registry");
        var manager = TestRedis.Services.GetRequiredService<IPerCallStreamManager>();
        // The registry written by PerCallStreamManager is a plain Redis set of call ids, so the
        // pooled client's SMembersAsync can read it directly.
        await manager.RegisterStreamAsync(registry, "call-7");

        Assert.Equal(new[] { "call-7" }, await TestRedis.Client().SMembersAsync<string>(registry));
    }

    [Fact]
    public async Task ConsumerGroup_ProducerAndConsumerRoundTrip()
    {
        var client = TestRedis.Client();
        var stream = TestRedis.Key("stream");

        // Creating an existing group again still returns true, so a caller need not check before
        // creating it.
        Assert.True(await client.CreateConsumerGroupAsync(stream, "workers"));
        Assert.True(await client.CreateConsumerGroupAsync(stream, "workers"));
        // Publishing with and without a group name adds to the same stream, and the reads below
        // get all three entries in publish order.
        Assert.True(await client.PublishToStreamAsync(stream, Tip("plain"), CancellationToken.None));
        Assert.True(await client.PublishToStreamAsync(stream, "workers", Tip("grouped"), CancellationToken.None));
        Assert.True(await client.PublishToStreamAsync(stream, Tip("third"), CancellationToken.None));

        // count limits this read to two entries, which stay pending for consumer-1 until
        // acknowledged.
        var messages = (await client.ReadStreamMessagesAsync(stream, "workers", "consumer-1", count: 2)).ToList();
        var titles = new List<string>();
        foreach (var message in messages)
        {
            // MessageId mirrors the id of the entry it wraps.
            Assert.Equal(message.Message.Id.ToString(), message.MessageId);
            titles.Add((await client.DeserializeMessageAsync<CoachingTipDto>(message.Message)).Title);
        }
        // Reads what the group has not yet delivered, which is only the third entry.
        var rest = await client.ReadFromStreamAsync(stream, "workers", "consumer-1", blockMilliseconds: 0);

        Assert.Equal(new[] { "plain", "grouped" }, titles);
        Assert.Equal("third", (await client.DeserializeMessageAsync<CoachingTipDto>(Assert.Single(rest))).Title);
        // Acknowledging takes the entry off the pending list, so a second acknowledgement of the
        // same id returns false.
        Assert.True(await client.AcknowledgeMessageAsync(stream, "workers", messages[0].MessageId));
        Assert.False(await client.AcknowledgeMessageAsync(stream, "workers", messages[0].MessageId));
        // The multi-id form returns how many entries it acknowledged, here 2, after which nothing
        // is pending.
        Assert.Equal(2, await client.AcknowledgeStreamMessagesAsync(stream, "workers", messages[1].MessageId, rest[0].Id!));
        Assert.Equal(0, (await client.GetDatabase().StreamPendingAsync(stream, "workers")).PendingMessageCount);
    }

    [Fact]
    public async Task ReadFromStream_WaitsUpToTheBlockTimeForMessages()
    {
        var client = TestRedis.Client();
        var stream = TestRedis.Key("stream");
        await client.CreateConsumerGroupAsync(stream, "workers");

        var watch = Stopwatch.StartNew();
        // On an empty stream the read waits about the block time (400 ms, with 350 ms to 3 s
        // allowed) and returns an empty list, not null.
        Assert.Empty(await client.ReadFromStreamAsync(stream, "workers", "consumer-1", blockMilliseconds: 400));
        Assert.InRange(watch.ElapsedMilliseconds, 350, 3000);

        // The read starts before the publish, so the entry published 300 ms later must reach the
        // read already waiting.
        var read = client.ReadFromStreamAsync(stream, "workers", "consumer-1", blockMilliseconds: 5000);
        await Task.Delay(300);
        await client.PublishToStreamAsync(stream, Tip("late"));
        Assert.Equal("late", (await client.DeserializeMessageAsync<CoachingTipDto>(Assert.Single(await read))).Title);
        // A group that does not exist yields an empty result instead of an exception.
        Assert.Empty(await client.ReadFromStreamAsync(stream, "no-such-group", "consumer-1", blockMilliseconds: 0));
    }

    [Fact]
    public async Task ReclaimStuckMessages_ClaimsOnlyMessagesIdleLongEnough()
    {
        var client = TestRedis.Client();
        var stream = TestRedis.Key("stream");
        await client.CreateConsumerGroupAsync(stream, "workers");
        await client.PublishToStreamAsync(stream, Tip("stuck"));
        // dead-consumer takes the entry and never acknowledges it, leaving it pending under that
        // name.
        var taken = Assert.Single(await client.ReadFromStreamAsync(stream, "workers", "dead-consumer", blockMilliseconds: 0));

        // The entry has not been idle for 60 s, so nothing is claimed; after a 200 ms wait it
        // passes the 100 ms threshold.
        Assert.Empty(await client.ReclaimStuckMessagesAsync(stream, "workers", "live-consumer", minIdleTimeMs: 60000));
        await Task.Delay(200);
        var reclaimed = Assert.Single(await client.ReclaimStuckMessagesAsync(stream, "workers", "live-consumer", minIdleTimeMs: 100));

        Assert.Equal(taken.Id, reclaimed.Id);
        // After the claim the single pending entry belongs to live-consumer, so ownership moved
        // rather than the entry being copied.
        var pending = await client.GetDatabase().StreamPendingMessagesAsync(stream, "workers", 10, RedisValue.Null);
        Assert.Equal("live-consumer", Assert.Single(pending).ConsumerName.ToString());
    }

    [Fact]
    public async Task CleanupOldAcknowledgedMessages_TrimsOnlyLongStreamsThatAreNoPersistentWorkQueue()
    {
        var client = TestRedis.Client();
        var database = client.GetDatabase();
        var stream = TestRedis.Key("stream");
        // The DLQ stream has a fixed name rather than a per-test key, so it is cleared before and
        // after the test.
        var queue = Constants.StreamNames.IntegrationDlqStream;
        await database.KeyDeleteAsync(queue);
        for (var i = 0; i < 12; i++)
        {
            await database.StreamAddAsync(stream, "data", i);
            await database.StreamAddAsync(queue, "data", i);
        }

        // Trimming needs the length to exceed maxStreamLength: 12 entries against a limit of 12
        // leaves the stream untouched and returns false.
        Assert.False(await client.CleanupOldAcknowledgedMessagesAsync(stream, maxStreamLength: 12, trimToLength: 4));
        Assert.Equal(12, await database.StreamLengthAsync(stream));
        // With a limit of 10 the stream is cut to the newest trimToLength entries, so of the
        // values 0 to 11 only 8, 9, 10 and 11 remain.
        Assert.True(await client.CleanupOldAcknowledgedMessagesAsync(stream, maxStreamLength: 10, trimToLength: 4));
        Assert.Equal(new RedisValue[] { 8, 9, 10, 11 }, (await database.StreamRangeAsync(stream)).Select(e => e.Values[0].Value));
        // The persistent work queue is left at 12 entries although it exceeds the limit, and the
        // call returns false.
        Assert.False(await client.CleanupOldAcknowledgedMessagesAsync(queue, maxStreamLength: 10, trimToLength: 4));
        Assert.Equal(12, await database.StreamLengthAsync(queue));
        await database.KeyDeleteAsync(queue);
    }

    [Fact]
    public async Task ConnectionHealth_IsReportedByThePool()
    {
        var client = TestRedis.Client();

        // Each check goes through the pool's current multiplexer; GetServerCounters only has to
        // return something.
        Assert.True(client.IsConnected());
        Assert.True(await client.IsConnectionHealthyAsync());
        Assert.NotNull(client.GetServerCounters());
        Assert.True(client.GetConnectionMultiplexer().IsConnected);
    }
}

/// <summary>Drops the shared pool's connections, so it runs alone, after the other tests.</summary>
[CollectionDefinition(nameof(ConnectionDropTests), DisableParallelization = true)]
[Collection(nameof(ConnectionDropTests))]
public class ConnectionDropTests
{
    [Fact]
    public async Task GetConnection_AfterADrop_ReplacesAndDisposesTheDroppedMultiplexer()
    {
        // dropped is the multiplexer the pool holds before the kill. The admin connection is
        // separate and needs allowAdmin for CONFIG and CLIENT KILL.
        var pool = TestRedis.Services.GetRequiredService<RedisConnectionPool>();
        var dropped = pool.GetConnection();
        using var admin = await ConnectionMultiplexer.ConnectAsync($"{TestRedis.ConnectionString},allowAdmin=true");
        var server = admin.GetServer(admin.GetEndPoints()[0]);
        // The current limit is saved so the finally block can restore it.
        var maxClients = (await server.ConfigGetAsync("maxclients"))[0].Value;

        await server.ConfigSetAsync("maxclients", 1); // the dropped connections cannot come back until it is restored
        try
        {
            // CLIENT KILL TYPE normal closes the normal client connections, the pool's among them,
            // and the loop gives the multiplexer up to 5 s to notice.
            await server.ExecuteAsync("CLIENT", "KILL", "TYPE", "normal");
            var watch = Stopwatch.StartNew();
            while (dropped.IsConnected && watch.Elapsed < TimeSpan.FromSeconds(5)) await Task.Delay(10);
        }
        finally
        {
            // Restored in finally so a failure above cannot leave the server refusing connections
            // to later tests.
            await server.ConfigSetAsync("maxclients", maxClients);
        }
        // Once the held multiplexer is disconnected, GetConnection builds a new one and disposes
        // the old one, which is why a Ping on it throws ObjectDisposedException.
        var replacement = pool.GetConnection();

        Assert.NotSame(dropped, replacement);
        Assert.True(replacement.IsConnected);
        Assert.Throws<ObjectDisposedException>(() => dropped.GetDatabase().Ping());
    }
}
