using System.Globalization;
using Newtonsoft.Json;

namespace UniversalFanControl.Lib.Generic.Converter;

/// <summary>
/// Writes a byte as "0x4E" and an int as "0x1806". Reads such text, with or without the 0x
/// prefix, or a plain JSON number.
/// </summary>
public class HexConverter : JsonConverter
{
    public override bool CanConvert(Type objectType) => objectType == typeof(byte) || objectType == typeof(int);

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        writer.WriteValue(value is byte b ? $"0x{b:X2}" : $"0x{value:X4}");
    }

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        long number;
        if (reader.Value is string text)
        {
            text = text.Trim();
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                text = text.Substring(2);
            number = long.Parse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }
        else
        {
            number = Convert.ToInt64(reader.Value, CultureInfo.InvariantCulture);
        }
        return Convert.ChangeType(number, objectType, CultureInfo.InvariantCulture);
    }
}
