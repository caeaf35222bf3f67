/*
 * Messages for changes to a user's product subscription. The delete message carries one license
 * type and the update message carries both the current and the new one. Each defaults to a new
 * GUID Id and an empty tenant and user.
 */
using CYVITIX.Service.Datastore.Postgres.Enums;

namespace CYVITIX.Services.Messaging.Models.Subscriptions;

public class ProductSubscriptionDeleteMessage : IMessage
{
    public string Id { get; set; } = $"{Guid.NewGuid()}";
    public string TenantCode { get; set; } = string.Empty;
    public string? CorrelationToken { get; set; } = null!;
    public string UserId { get; set; } = string.Empty;
    public LicenseType LicenseType { get; set; }
}

public class ProductSubscriptionUpdateMessage : IMessage
{
    public string Id { get; set; } = $"{Guid.NewGuid()}";
    public string TenantCode { get; set; } = string.Empty;
    public string? CorrelationToken { get; set; } = null!;
    public string UserId { get; set; } = string.Empty;
    public LicenseType CurrentLicenseType { get; set; }
    public LicenseType NewLicenseType { get; set; }
}
