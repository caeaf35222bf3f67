/*
 * Converts byte arrays to and from JSON: writing emits a Base64 string, while reading accepts
 * Base64 strings, plain strings, integer arrays or null, and returns an empty array rather than
 * null for anything it cannot use.
 */
using Newtonsoft.Json;

namespace CYVITIX.Services.Messaging.Services;

/// <summary>
/// Custom JSON converter for byte arrays that handles Base64 encoding/decoding
/// </summary>
public class ByteArrayJsonConverter : JsonConverter<byte[]>
{
    public override byte[] ReadJson(JsonReader reader, Type objectType, byte[]? existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        // A JSON null yields an empty array, never null, so callers need no null check.
        if (reader.TokenType == JsonToken.Null)
        {
            return Array.Empty<byte>();
        }

        if (reader.TokenType == JsonToken.String)
        {
            var base64String = reader.Value?.ToString() ?? string.Empty;
            if (string.IsNullOrEmpty(base64String))
            {
                return Array.Empty<byte>();
            }
            
            // A string that fails Base64 parsing, such as "hi!", falls back to its UTF-8 bytes
            // instead of throwing.
            try
            {
                // Decode Base64 to byte array
                return Convert.FromBase64String(base64String);
            }
            catch (FormatException)
            {
                // If not Base64, treat as string bytes
                return System.Text.Encoding.UTF8.GetBytes(base64String);
            }
        }

        if (reader.TokenType == JsonToken.StartArray)
        {
            var bytes = new List<byte>();
            // Non-integer elements are skipped, and an integer outside 0 to 255 makes
            // Convert.ToByte throw an OverflowException.
            while (reader.Read() && reader.TokenType != JsonToken.EndArray)
            {
                if (reader.TokenType == JsonToken.Integer)
                {
                    bytes.Add(Convert.ToByte(reader.Value));
                }
            }
            return bytes.ToArray();
        }

        return Array.Empty<byte>();
    }

    public override void WriteJson(JsonWriter writer, byte[]? value, JsonSerializer serializer)
    {
        // Empty arrays are written as null, which ReadJson turns back into an empty array.
        if (value == null || value.Length == 0)
        {
            writer.WriteNull();
            return;
        }

        // Encode byte array to Base64 string
        writer.WriteValue(Convert.ToBase64String(value));
    }
}
