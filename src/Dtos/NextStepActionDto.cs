/*
 * Describes one suggested next step against a CRM record: the action, the target object type and
 * optional record id, and optional field values to set. It also holds the content, rationale and
 * transcript quote that support the step, each named identically for both JSON serializers.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace CYVITIX.Services.Messaging.Dtos;

/// <summary>
/// Represents the action category of a Next Step according to the Salesforce Simple Integration Spec.
/// </summary>
public class NextStepActionDto
{
    [JsonPropertyName("action")]
    [JsonProperty("action")]
    public string Action { get; set; } = string.Empty;

    [JsonPropertyName("sObjectType")]
    [JsonProperty("sObjectType")]
    public string SObjectType { get; set; } = string.Empty; // "Contact", "Lead", or "Opportunity"

    /// <summary>
    /// Left null when no specific record is given, while the other strings default to empty
    /// instead.
    /// </summary>
    [JsonPropertyName("sObjectId")]
    [JsonProperty("sObjectId")]
    public string? SObjectId { get; set; }

    [JsonPropertyName("fields")]
    [JsonProperty("fields")]
    public Dictionary<string, string>? Fields { get; set; }

    [JsonPropertyName("content")]
    [JsonProperty("content")]
    public string Content { get; set; } = string.Empty;

    [JsonPropertyName("rationale")]
    [JsonProperty("rationale")]
    public string Rationale { get; set; } = string.Empty;

    [JsonPropertyName("transcriptQuote")]
    [JsonProperty("transcriptQuote")]
    public string TranscriptQuote { get; set; } = string.Empty;
}
