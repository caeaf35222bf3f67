/*
 * Holds one process-wide Redis ConnectionMultiplexer, built from bound options and handed out as
 * databases, subscribers or servers, together with DI registration helpers that wire it up. The
 * multiplexer, its lock and the disposed flag are static, so every RedisConnectionPool instance
 * shares one connection, and disposing any instance disposes it. GetConnection rebuilds the
 * multiplexer under the lock whenever it is missing or reports not connected. The old multiplexer
 * is swapped out only after the new one connects. Failures, restores and server error messages are
 * logged by handlers attached to whichever multiplexer is current.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using StackExchange.Redis;
using System.Linq;
using StackExchange.Redis.Extensions.Core.Configuration;

namespace CYVITIX.Services.Messaging.Services;

/// <summary>
/// Redis connection pool options
/// </summary>
public class RedisConnectionPoolOptions
{
    /// <summary>
    /// Parsed by ConfigurationOptions.Parse. The fields below are assigned afterwards, so they
    /// override any setting of the same name inside this string.
    /// </summary>
    public string ConnectionString { get; set; } = "localhost:6379";
    public int Database { get; set; } = 0;
    /// <summary>
    /// In milliseconds, like SyncTimeout; KeepAlive is in seconds.
    /// </summary>
    public int ConnectTimeout { get; set; } = 5000;
    public int SyncTimeout { get; set; } = 5000;
    public int KeepAlive { get; set; } = 180;
    public int ConnectRetry { get; set; } = 3;
    /// <summary>
    /// Used as the base delay of an exponential reconnect backoff, converted to whole milliseconds.
    /// </summary>
    public TimeSpan ReconnectRetryPolicy { get; set; } = TimeSpan.FromSeconds(5);
    public int MaxConnections { get; set; } = 50;
}

/// <summary>
/// Redis connection pool wrapper
/// </summary>
public class RedisConnectionPool : IDisposable
{
    private readonly ILogger<RedisConnectionPool> _logger;
    private readonly RedisConnectionPoolOptions _options;
    /// <summary>
    /// Static, so it is shared by every instance of this class; it is replaced or cleared only
    /// under _lock.
    /// </summary>
    private static ConnectionMultiplexer _connectionMultiplexer;
    private static readonly object _lock = new object();
    /// <summary>
    /// Static like the connection. Once any instance is disposed, Dispose on any instance does
    /// nothing further.
    /// </summary>
    private static bool _disposed = false;

    /// <summary>
    /// Connects eagerly. A failed connect is rethrown out of the constructor, so resolving the
    /// singleton fails.
    /// </summary>
    public RedisConnectionPool(
        IOptions<RedisConnectionPoolOptions> options,
        ILogger<RedisConnectionPool> logger)
    {
        _options = options.Value;
        _logger = logger;
        InitializeConnection();
    }

    /// <summary>
    /// Does nothing while the current multiplexer is connected. Otherwise it builds options from
    /// the string plus the explicit fields and connects synchronously. Only once the new
    /// multiplexer exists is the old one detached from the handlers and disposed, so a failed
    /// connect leaves the previous instance in place. On failure the error is logged and rethrown.
    /// </summary>
    private void InitializeConnection()
    {
        lock (_lock)
        {
            if (_connectionMultiplexer != null && _connectionMultiplexer.IsConnected)
            {
                return;
            }

            try
            {
                // Parse throws on a malformed string, which reaches the catch below.
                var config = ConfigurationOptions.Parse(_options.ConnectionString);
                config.ConnectTimeout = _options.ConnectTimeout;
                config.SyncTimeout = _options.SyncTimeout;
                config.KeepAlive = _options.KeepAlive;
                config.ConnectRetry = _options.ConnectRetry;
                config.DefaultDatabase = _options.Database;
                // ExponentialRetry takes its base delay in milliseconds; the default 5-second
                // TimeSpan becomes 5000.
                config.ReconnectRetryPolicy = new ExponentialRetry((int)_options.ReconnectRetryPolicy.TotalMilliseconds);
                
                var droppedMultiplexer = _connectionMultiplexer;
                _connectionMultiplexer = ConnectionMultiplexer.Connect(config);
                if (droppedMultiplexer != null)
                {
                    // Replaced while reconnecting: stop its events and reconnect loop
                    droppedMultiplexer.ConnectionFailed -= OnConnectionFailed;
                    droppedMultiplexer.ConnectionRestored -= OnConnectionRestored;
                    droppedMultiplexer.ErrorMessage -= OnErrorMessage;
                    droppedMultiplexer.Dispose();
                }
                
                // Subscribe to connection events for monitoring
                _connectionMultiplexer.ConnectionFailed += OnConnectionFailed;
                _connectionMultiplexer.ConnectionRestored += OnConnectionRestored;
                _connectionMultiplexer.ErrorMessage += OnErrorMessage;
                
                _logger.LogInformation("Redis connection pool initialized");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to initialize Redis connection pool");
                throw;
            }
        }
    }

    /// <summary>
    /// Get the Redis connection multiplexer
    /// </summary>
    public ConnectionMultiplexer GetConnection()
    {
        // The unlocked test skips the lock on the usual connected path. The second test inside the
        // lock stops two waiting threads from rebuilding one after the other. InitializeConnection
        // takes the same lock again, which a C# lock allows on the same thread.
        if (_connectionMultiplexer == null || !_connectionMultiplexer.IsConnected)
        {
            lock (_lock)
            {
                if (_connectionMultiplexer == null || !_connectionMultiplexer.IsConnected)
                {
                    InitializeConnection();
                }
            }
        }

        return _connectionMultiplexer;
    }

    /// <summary>
    /// Get a database from the connection pool
    /// </summary>
    public IDatabase GetDatabase()
    {
        // Passes the configured index explicitly; it matches the DefaultDatabase set at connect.
        return GetConnection().GetDatabase(_options.Database);
    }

    /// <summary>
    /// Get a subscriber for pub/sub operations
    /// </summary>
    public ISubscriber GetSubscriber()
    {
        return GetConnection().GetSubscriber();
    }

    /// <summary>
    /// Get a server endpoint for server operations
    /// </summary>
    public IServer GetServer()
    {
        // Only the first endpoint is returned, so with several endpoints the others are never
        // chosen here. First throws when the list is empty.
        var endpoints = GetConnection().GetEndPoints();
        return GetConnection().GetServer(endpoints.First());
    }

    /// <summary>
    /// Check if connection is healthy
    /// </summary>
    public bool IsConnected()
    {
        // Reads the current field without reconnecting, unlike the getters above. It is false
        // before the first connect and after dispose.
        return _connectionMultiplexer?.IsConnected ?? false;
    }

    /// <summary>
    /// Get connection pool statistics
    /// Note: StackExchange.Redis doesn't expose pool size directly, but we can check connection state
    /// </summary>
    public ServerCounters? GetServerCounters()
    {
        // Any failure is logged as a warning and yields null, including an empty endpoint list or
        // a reconnect that throws.
        try
        {
            var server = GetServer();
            return server.GetCounters();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get server counters");
            return null;
        }
    }

    private void OnConnectionFailed(object sender, ConnectionFailedEventArgs e)
    {
        _logger.LogWarning("Redis connection failed: {EndPoint}, FailureType: {FailureType}", 
            e.EndPoint, e.FailureType);
    }

    private void OnConnectionRestored(object sender, ConnectionFailedEventArgs e)
    {
        _logger.LogInformation("Redis connection restored: {EndPoint}", e.EndPoint);
    }

    private void OnErrorMessage(object sender, RedisErrorEventArgs e)
    {
        // Suppress known non-critical errors that StackExchange.Redis logs but are expected
        // BUSYGROUP: Redis throws this when creating a consumer group that already exists (idempotent operation)
        // NOGROUP: Redis throws this briefly right after creating a group (race condition that resolves itself)
        if (e.Message != null)
        {
            var message = e.Message ?? string.Empty;
            // Matching ignores case and looks anywhere in the text, so any error message
            // containing either code is demoted to debug level.
            if (message.Contains("BUSYGROUP", StringComparison.OrdinalIgnoreCase) || 
                message.Contains("NOGROUP", StringComparison.OrdinalIgnoreCase))
            {
                // Only log at Debug level for expected group consumption errors
                _logger.LogDebug("Redis (expected): {Message}", e.Message);
                return;
            }
        }
        
        // All other server error messages are logged at error level.
        _logger.LogError("Redis error: {Message}", e.Message);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Detaches the handlers before disposing, so the closed connection raises no more events into
    /// this object. The field is set to null, so IsConnected reports false, and a later
    /// GetConnection would connect afresh.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed && disposing)
        {
            lock (_lock)
            {
                if (_connectionMultiplexer != null)
                {
                    _connectionMultiplexer.ConnectionFailed -= OnConnectionFailed;
                    _connectionMultiplexer.ConnectionRestored -= OnConnectionRestored;
                    _connectionMultiplexer.ErrorMessage -= OnErrorMessage;
                    _connectionMultiplexer.Dispose();
                    _connectionMultiplexer = null;
                }
                _disposed = true;
            }
        }
    }
}

/// <summary>
/// Extension methods for Redis connection pooling registration
/// </summary>
public static class RedisConnectionPoolExtensions
{
    /// <summary>
    /// Add Redis connection pooling to the service collection
    /// </summary>
    public static IServiceCollection AddRedisConnectionPooling(
        this IServiceCollection services,
        IConfiguration configuration,
        string configurationSection = "Redis")
    {
        // Binds options from the given configuration section, which is Redis by default. The pool
        // and the stream manager are singletons, while both client interfaces are scoped, each
        // with its own RedisMessageClientWithPooling instance per scope.
        services.Configure<RedisConnectionPoolOptions>(
            configuration.GetSection(configurationSection));

        services.AddSingleton<RedisConnectionPool>();
        services.AddScoped<IRedisMessageClient, RedisMessageClientWithPooling>();
        services.AddScoped<IRedisMessageClientWithPooling, RedisMessageClientWithPooling>();
        services.AddSingleton<IPerCallStreamManager, PerCallStreamManager>();
        
        return services;
    }
    
    /// <summary>
    /// Add Redis connection pooling with explicit options
    /// </summary>
    public static IServiceCollection AddRedisConnectionPooling(
        this IServiceCollection services,
        Action<RedisConnectionPoolOptions> configureOptions)
    {
        // Same registrations as the section overload, with options set only by the delegate.
        services.Configure(configureOptions);

        services.AddSingleton<RedisConnectionPool>();
        services.AddScoped<IRedisMessageClient, RedisMessageClientWithPooling>();
        services.AddScoped<IRedisMessageClientWithPooling, RedisMessageClientWithPooling>();
        services.AddSingleton<IPerCallStreamManager, PerCallStreamManager>();

        return services;
    }
    
    /// <summary>
    /// Add Redis connection pooling with explicit connection string
    /// </summary>
    public static IServiceCollection AddRedisConnectionPooling(
        this IServiceCollection services,
        string connectionString,
        Action<RedisConnectionPoolOptions>? configureOptions = null)
    {
        // The connection string is assigned before the optional delegate runs, so the delegate can
        // still override it.
        services.Configure<RedisConnectionPoolOptions>(options =>
        {
            options.ConnectionString = connectionString;
            configureOptions?.Invoke(options);
        });

        services.AddSingleton<RedisConnectionPool>();
        services.AddScoped<IRedisMessageClient, RedisMessageClientWithPooling>();
        services.AddScoped<IRedisMessageClientWithPooling, RedisMessageClientWithPooling>();
        services.AddSingleton<IPerCallStreamManager, PerCallStreamManager>();
        
        return services;
    }
    
    /// <summary>
    /// Add Redis connection pooling using an existing RedisConfiguration
    /// </summary>
    public static IServiceCollection AddRedisConnectionPooling(
        this IServiceCollection services,
        RedisConfiguration redisConfiguration,
        Action<RedisConnectionPoolOptions>? configureOptions = null)
    {
        // Only the connection string is taken from the RedisConfiguration; every other setting
        // comes from the option defaults or the delegate.
        services.Configure<RedisConnectionPoolOptions>(options =>
        {
            options.ConnectionString = redisConfiguration.ConnectionString;
            configureOptions?.Invoke(options);
        });

        services.AddSingleton<RedisConnectionPool>();
        services.AddScoped<IRedisMessageClient, RedisMessageClientWithPooling>();
        services.AddScoped<IRedisMessageClientWithPooling, RedisMessageClientWithPooling>();
        services.AddSingleton<IPerCallStreamManager, PerCallStreamManager>();
        
        return services;
    }
}
