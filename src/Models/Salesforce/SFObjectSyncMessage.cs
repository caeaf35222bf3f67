/*
 * Object sync message for a user and an application URL; the tenant code and correlation token
 * must be given at construction and are passed to BaseMessage.
 */
namespace CYVITIX.Services.Messaging.Models.Salesforce;

public class SFObjectSyncMessage: BaseMessage
{
    public string Type { get; set; } = string.Empty;
    public string ObjectId { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string ApplicationUrl { get; set; } = string.Empty;

    public SFObjectSyncMessage(string tenantCode, string? correlationToken) : base(tenantCode, correlationToken)
    {
    }

    public bool IsPackageInstall { get; set; }
}
