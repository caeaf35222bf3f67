/*
 * Carries one coaching tip tied to a transcript. Each property has the same camelCase name under
 * both System.Text.Json and Newtonsoft.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using CYVITIX.Services.Messaging.Enums;

namespace CYVITIX.Services.Messaging.Dtos;

public class AgentTipsDto
{
    /// <summary>
    /// Each new instance gets a fresh GUID string unless deserialization overwrites it; CreatedAt
    /// likewise defaults to the current UTC time.
    /// </summary>
    public string Id { get; set; } = $"{Guid.NewGuid()}";

    [JsonPropertyName("selectedText")]
    [JsonProperty("selectedText")]
    public string? SelectedText { get; set; }

    [JsonPropertyName("tipsNote")]
    [JsonProperty("tipsNote")]
    public string? TipsNote { get; set; }

    [JsonPropertyName("transcriptId")]
    [JsonProperty("transcriptId")]
    public string? TranscriptId { get; set; }

    [JsonPropertyName("createdBy")]
    [JsonProperty("createdBy")]
    public string? CreatedBy { get; set; }

    [JsonPropertyName("createdAt")]
    [JsonProperty("createdAt")]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Written as the member name because CoachingTipType carries string-enum converters for both
    /// serializers.
    /// </summary>
    [JsonPropertyName("type")]
    [JsonProperty("type")]
    public CoachingTipType Type { get; set; }
}
