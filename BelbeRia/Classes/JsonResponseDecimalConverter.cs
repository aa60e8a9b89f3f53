using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelbeRia.Classes;

/// <summary>
/// Reads a decimal from a JSON number or a numeric string, and writes it as a number.
/// </summary>
public class JsonResponseDecimalConverter : JsonConverter<decimal>
{
    public override decimal Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String)
            return decimal.Parse(reader.GetString() ?? string.Empty, NumberStyles.Number, CultureInfo.InvariantCulture);
        return reader.GetDecimal();
    }

    public override void Write(Utf8JsonWriter writer, decimal value, JsonSerializerOptions options)
    {
        writer.WriteNumberValue(value);
    }
}
