/*
 * Payload classes for usage messages, one for a usage event with a quantity and a date and one for
 * a usage record by type. Each gets a fresh GUID Id unless one is assigned.
 */
using CYVITIX.Service.Datastore.Postgres.Enums;

namespace CYVITIX.Services.Messaging.Models.PaymentsUsageRecord;

public class PaymentsUsageMessage : IMessage
{
    /// <summary>
    /// The initializer runs for each instance, so every new message gets a distinct Id string.
    /// </summary>
    public string Id { get; set; } = $"{Guid.NewGuid()}";
    public string TenantCode { get; set; } = string.Empty;
    public string? CorrelationToken { get; set; } = null!;
    public string UserId { get; set; } = string.Empty;
    public uint UsageQuantity { get; set; }
    public UsageEvent UsageEvent { get; set; }
    public DateTime EventDate { get; set; }
}

public class PaymentsUsageRecordMessage : IMessage
{
    public string Id { get; set; } = $"{Guid.NewGuid()}";
    public string TenantCode { get; set; } = string.Empty;
    public string? CorrelationToken { get; set; } = null!;
    public string UserId { get; set; } = string.Empty;
    public UsageType UsageType { get; set; }
    public long UsageQuantity { get; set; }
}
