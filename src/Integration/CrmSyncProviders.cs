namespace CYVITIX.Services.Messaging.Integration;

/// <summary>CRM provider identifiers (serialized as strings on <see cref="Models.PublishStream.BookmarkCRMDataMessage"/>).</summary>
public static class CrmSyncProviders
{
    public const string Salesforce = "Salesforce";
    public const string HubSpot = "HubSpot";
}
