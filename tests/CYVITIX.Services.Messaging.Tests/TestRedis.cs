using CYVITIX.Services.Messaging.Services;
using Microsoft.Extensions.DependencyInjection;

namespace CYVITIX.Services.Messaging.Tests;

/// <summary>
/// Wires the library as a calling service does, against the Redis server named by REDIS_CONNECTION_STRING.
/// </summary>
public static class TestRedis
{
    /// <summary>
    /// Falls back to a local default port when the variable is unset.
    /// </summary>
    public static string ConnectionString { get; } =
        Environment.GetEnvironmentVariable("REDIS_CONNECTION_STRING") ?? "localhost:6379";

    /// <summary>The calling services' usual registration, shared by the tests.</summary>
    public static IServiceProvider Services { get; } = Build(services => services.AddRedisConnectionPooling(ConnectionString));

    public static IServiceProvider Build(Action<IServiceCollection> register)
    {
        // Logging is registered first so that loggers the registrations ask for can resolve.
        var services = new ServiceCollection().AddLogging();
        register(services);
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Each call opens a new scope, so a scoped client is a fresh instance per call; with no
    /// provider given, the shared Services is used.
    /// </summary>
    public static IRedisMessageClientWithPooling Client(IServiceProvider? provider = null) =>
        (provider ?? Services).CreateScope().ServiceProvider.GetRequiredService<IRedisMessageClientWithPooling>();

    /// <summary>A key no other test uses.</summary>
    public static string Key(string name) => $"test:{name}:{Guid.NewGuid():N}";
}
