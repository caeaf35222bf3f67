/*
 * Role names are lowercase const strings, unlike the PascalCase names in CrmSyncObjectTypes, so
 * they must be compared exactly as written.
 */
namespace CYVITIX.Services.Messaging.Integration;

/// <summary>Stable role identifiers for <see cref="RelatedCrmObjectReference"/>.</summary>
public static class CrmSyncRelatedRoles
{
    public const string Contact = "contact";
    public const string Company = "company";
    public const string Deal = "deal";
    public const string Owner = "owner";
    public const string Lead = "lead";
    public const string Parent = "parent";
    public const string Associated = "associated";
}
