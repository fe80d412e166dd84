using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace C64UManager.Core.Licensing;

/// <summary>
/// Reads ISO-8601 text as a UTC DateTime (text without an offset counts as UTC) and writes it back
/// in the round-trip format.
/// </summary>
public sealed class Iso8601Utc : JsonConverter<DateTime>
{
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => DateTime.Parse(reader.GetString()!, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
        => writer.WriteStringValue((value.Kind == DateTimeKind.Local ? value.ToUniversalTime()
            : DateTime.SpecifyKind(value, DateTimeKind.Utc)).ToString("O", CultureInfo.InvariantCulture));
}

/// <summary>
/// <see cref="Iso8601Utc"/> for an optional value: JSON null reads and writes as null.
/// </summary>
public sealed class Iso8601UtcNullable : JsonConverter<DateTime?>
{
    private static readonly Iso8601Utc Inner = new();

    public override DateTime? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.TokenType == JsonTokenType.Null ? null : Inner.Read(ref reader, typeof(DateTime), options);

    public override void Write(Utf8JsonWriter writer, DateTime? value, JsonSerializerOptions options)
    {
        if (value is null) writer.WriteNullValue();
        else Inner.Write(writer, value.Value, options);
    }
}
