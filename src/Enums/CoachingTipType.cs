/*
 * Tip kinds are serialized by name under both JSON libraries, and the explicit numbers keep
 * numeric values stable if members move.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CYVITIX.Services.Messaging.Enums;

[System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
public enum CoachingTipType
{
    Default = 0,
    AI = 1,
    Manual = 2,
    ConnectionError = 3,
    SmallContext = 4,
    ParserError = 5
}
