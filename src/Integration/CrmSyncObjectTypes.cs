/*
 * Object type names are PascalCase const strings. Because they are const, their values are
 * compiled into calling assemblies, and a change needs those callers rebuilt.
 */
namespace CYVITIX.Services.Messaging.Integration;

/// <summary>Descriptive CRM object types carried on <see cref="Constants.StreamNames.BookmarkCRMStream"/> payloads.</summary>
public static class CrmSyncObjectTypes
{
    public const string Task = "Task";
    public const string Call = "Call";
    public const string Meeting = "Meeting";
    public const string Note = "Note";
    public const string Contact = "Contact";
    public const string Company = "Company";
    public const string Deal = "Deal";
}
