/*
 * A flat contact record with optional CRM identifiers, name, phone, owner and account fields, plus
 * a free-form custom-field map.
 */
namespace CYVITIX.Services.Messaging.Dtos;
public class ContactDto
{
    public string? Id { get; set; }
    public string? TenantCode { get; set; }
    public string? RemoteId { get; set; }
    public string? AccountId { get; set; }
    public string? AccountName { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Title { get; set; }
    public string? Email { get; set; }
    public string? MobilePhone { get; set; }
    public string? Phone { get; set; }
    public string? OwnerId { get; set; }
    /// <summary>
    /// Defaults to true, so a contact that is built or deserialized without this field reads as
    /// enabled.
    /// </summary>
    public bool RecordAndTranscriptCallsEnable { get; set; } = true;
    public string LastCallSentiment { get; set; } = string.Empty;
    public string? PhotoUrl { get; set; }
    public string? JobTitle { get; set; }
    public string OpenAISuggestion { get; set; } = string.Empty;
    public DateTime? LastCalledDate { get; set; }
    public int TotalTriggeredBookmark { get; set; }
    public string? BulkUploadId { get; set; }

    public Dictionary<string, string>? CustomField { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// Falls back to the Id only when both names are null or empty. With only FirstName "Ann" set,
    /// the result is "Ann " with a trailing space.
    /// </summary>
    public override string ToString()
    {
        if (string.IsNullOrEmpty(FirstName) && string.IsNullOrEmpty(LastName))
            return $"Contact: {Id}";
        
        return $"{FirstName} {LastName}";
    }
}
