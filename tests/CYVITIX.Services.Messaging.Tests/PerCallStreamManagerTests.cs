/*
 * Runs the per-call stream manager from the shared TestRedis services against a live Redis. It
 * covers a registry of active call ids kept per registry key, consumer-group creation that
 * tolerates repeats, and deletion of a call stream either at once or after a delay. TestRedis.Key
 * returns a distinct key on every call, even for the same label, so tests never see each other's
 * data.
 */
using CYVITIX.Services.Messaging.Services;
using Microsoft.Extensions.DependencyInjection;

namespace CYVITIX.Services.Messaging.Tests;

public class PerCallStreamManagerTests
{
    private static IPerCallStreamManager Manager() => TestRedis.Services.GetRequiredService<IPerCallStreamManager>();

    [Fact]
    public async Task Registry_TracksActiveCallsPerRegistryKey()
    {
        var manager = Manager();
        var registry = TestRedis.Key("registry");
        // Same label, different key, which is why call-3 must not show up in the first registry.
        var otherRegistry = TestRedis.Key("registry");

        await manager.RegisterStreamAsync(registry, "call-1");
        await manager.RegisterStreamAsync(registry, "call-2");
        await manager.RegisterStreamAsync(otherRegistry, "call-3");
        var activeCalls = await manager.GetActiveCallIdsAsync(registry);
        // Sorted before comparing because the registry gives back its members in no set order.
        Assert.Equal(new[] { "call-1", "call-2" }, activeCalls.Order());
        Assert.Equal(2, await manager.GetActiveCallCountAsync(registry));

        await manager.UnregisterStreamAsync(registry, "call-1");

        Assert.Equal(new[] { "call-1", "call-2" }, activeCalls.Order()); // the caller's copy, not the live cache

        Assert.Equal(new[] { "call-2" }, await manager.GetActiveCallIdsAsync(registry));
        Assert.False(await manager.IsCallRegisteredAsync(registry, "call-1"));
        Assert.True(await manager.IsCallRegisteredAsync(registry, "call-2"));
        Assert.False(await manager.IsCallRegisteredAsync(registry, "call-3"));
        Assert.Equal(1, await manager.GetActiveCallCountAsync(registry));
        // Registering leaves an expiry on the registry key; KeyTimeToLiveAsync would return null
        // for a key without one.
        Assert.NotNull(await TestRedis.Client().GetDatabase().KeyTimeToLiveAsync(registry));
    }

    [Fact]
    public async Task StreamLifecycle_EnsuresTheGroup_ThenDeletesTheStream()
    {
        var manager = Manager();
        var database = TestRedis.Client().GetDatabase();
        var stream = TestRedis.Key("call-stream");

        await manager.EnsureConsumerGroupAsync(stream, "transcriber");
        // A second call for an existing group must not throw, and exactly one group must result.
        await manager.EnsureConsumerGroupAsync(stream, "transcriber");
        Assert.Equal("transcriber", Assert.Single(await database.StreamGroupInfoAsync(stream)).Name);

        // Deletion happens later, in the background, so the test polls for the key to disappear
        // instead of expecting it gone when the call returns.
        await manager.ScheduleStreamCleanupAsync(stream, TimeSpan.FromMilliseconds(100));
        await WaitUntilAsync(async () => !await database.KeyExistsAsync(stream));

        // Creating the group again recreates the stream, giving DeleteStreamAsync something to
        // remove at once.
        await manager.EnsureConsumerGroupAsync(stream, "transcriber");
        await manager.DeleteStreamAsync(stream);
        Assert.False(await database.KeyExistsAsync(stream));
    }

    [Fact]
    public async Task ScheduleStreamCleanup_ANewScheduleCancelsThePreviousOne()
    {
        var manager = Manager();
        var database = TestRedis.Client().GetDatabase();
        var stream = TestRedis.Key("call-stream");
        await manager.EnsureConsumerGroupAsync(stream, "transcriber");

        // Two schedules on one stream: at 700 ms the 200 ms one would already have fired. The
        // stream still existing proves it was cancelled, and the 1500 ms one then deletes it.
        await manager.ScheduleStreamCleanupAsync(stream, TimeSpan.FromMilliseconds(200));
        await manager.ScheduleStreamCleanupAsync(stream, TimeSpan.FromMilliseconds(1500));
        await Task.Delay(700);

        Assert.True(await database.KeyExistsAsync(stream));
        await WaitUntilAsync(async () => !await database.KeyExistsAsync(stream));
    }

    /// <summary>
    /// Polls every 50 ms and fails the test if the condition is still false after 5 seconds.
    /// </summary>
    private static async Task WaitUntilAsync(Func<Task<bool>> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "condition not met within 5 s");
            await Task.Delay(50);
        }
    }
}
