namespace CYVITIX.Services.Messaging.Models;

public interface IMessage
{
    // Common fields for tracing, routing, and dedup
    string Id { get; }
    string TenantCode { get; }
    string CorrelationToken { get; } // e.g. session/trace ID
}
