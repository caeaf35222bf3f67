/*
 * Holds a tip's type, title and content as strings that default to empty, never null, with
 * identical JSON names under both serializers.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace CYVITIX.Services.Messaging.Dtos;

public class CoachingTipDto
{
    [JsonPropertyName("tipType")]
    [JsonProperty("tipType")]
    public string TipType { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    [JsonProperty("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("content")]
    [JsonProperty("content")]
    public string Content { get; set; } = string.Empty;
}
