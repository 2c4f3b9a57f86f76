using System;
using System.Globalization;
using Newtonsoft.Json;

namespace WebHandler
{
    /// <summary>
    /// Читает числовые поля PHP (int / long / float / строка) без ошибок при целых больше Int32.
    /// </summary>
    internal sealed class FilesListLongTolerantConverter : JsonConverter<long>
    {
        public override void WriteJson(JsonWriter writer, long value, JsonSerializer serializer)
        {
            writer.WriteValue(value);
        }

        /// <summary>
        /// Never throws for any token: null, boolean, unparsable text, objects and arrays all read
        /// as 0, so a malformed field silently becomes zero rather than failing the whole
        /// deserialization.
        /// </summary>
        public override long ReadJson(JsonReader reader, Type objectType, long existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.Null:
                case JsonToken.Undefined:
                case JsonToken.Boolean:
                    return 0L;
                case JsonToken.Integer:
                    // Reading through Int64 keeps values above Int32.MaxValue, e.g. 3000000000
                    // stays 3000000000.
                    return Convert.ToInt64(reader.Value, CultureInfo.InvariantCulture);
                case JsonToken.Float:
                    // The cast truncates toward zero, so 12.9 becomes 12 and -12.9 becomes -12;
                    // NaN or a value beyond the long range has no meaningful result.
                    return (long)Convert.ToDouble(reader.Value, CultureInfo.InvariantCulture);
                case JsonToken.String:
                {
                    string s = reader.Value as string;
                    if (string.IsNullOrEmpty(s))
                        return 0L;
                    long asLong;
                    // NumberStyles.Any accepts surrounding spaces, a thousands separator and a
                    // leading sign with the invariant culture, so "1,024" reads as 1024.
                    if (long.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out asLong))
                        return asLong;
                    double asDouble;
                    // Reached for text that is not a whole number, such as "5.75" (giving 5) or
                    // "1e3" (giving 1000); a comma is a group separator here, so "5,75" reads as
                    // 575, not 5.
                    if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out asDouble))
                        return (long)asDouble;
                    return 0L;
                }
                default:
                    // An object or array is skipped whole, so the reader stands past it and the
                    // following properties read in their places.
                    reader.Skip();
                    return 0L;
            }
        }
    }
}
