// Stand-in for the device's REST API: one config item of the stand-in device. Not the device.
using System.Text.Json.Nodes;

namespace C64UManager.Stubs.DeviceRest;

/// <summary>
/// A config item with its current value, the copy kept in flash and its factory default. An item
/// offers a list of values, a list of presets, a numeric range, or free text.
/// </summary>
public sealed class ConfigItem
{
    public string Current { get; set; } = "";
    public string Flash { get; set; } = "";
    public string Default { get; init; } = "";
    public string[]? Values { get; init; }
    public string[]? Presets { get; init; }
    public long? Min { get; init; }
    public long? Max { get; init; }
    public string? Format { get; init; }

    /// <summary>The categories and items of a freshly reset device.</summary>
    public static Dictionary<string, Dictionary<string, ConfigItem>> Defaults() => new()
    {
        ["Drive A Settings"] = new()
        {
            ["Drive"] = New("Enabled", values: ["Disabled", "Enabled"]),
            ["Drive Type"] = New("1541", values: ["1541", "1571", "1581"]),
            ["Drive Bus ID"] = New("8", min: 8, max: 11, format: "%d"),
        },
        ["Audio Mixer"] = new()
        {
            ["Vol UltiSid 1"] = New("0 dB", presets: ["OFF", "-6 dB", "0 dB", "+6 dB"]),
        },
        ["Network Settings"] = new()
        {
            ["Host Name"] = New("c64u"),
        },
    };

    private static ConfigItem New(string value, string[]? values = null, string[]? presets = null,
                                  long? min = null, long? max = null, string? format = null)
        => new() { Current = value, Flash = value, Default = value, Values = values, Presets = presets, Min = min, Max = max, Format = format };

    /// <summary>Sets the current value; a value outside the offered values or range is refused.</summary>
    public bool Set(string value)
    {
        if (Values is not null && !Values.Contains(value)
            || Min is not null && (!long.TryParse(value, out var n) || n < Min || n > Max))
            return false;
        Current = value;
        return true;
    }

    /// <summary>The current value as it appears in a category listing: a number for ranged items.</summary>
    public JsonNode? CurrentJson() => AsJson(Current);

    private JsonNode? AsJson(string value) => Min is not null ? JsonValue.Create(long.Parse(value)) : JsonValue.Create(value);

    /// <summary>The item's full description, as a single-item read returns it.</summary>
    public JsonObject ToJson()
    {
        var o = new JsonObject { ["current"] = CurrentJson(), ["default"] = AsJson(Default) };
        if (Values is not null) o["values"] = new JsonArray(Values.Select(v => (JsonNode)v).ToArray());
        if (Presets is not null) o["presets"] = new JsonArray(Presets.Select(v => (JsonNode)v).ToArray());
        if (Min is not null)
        {
            o["min"] = Min;
            o["max"] = Max;
            o["format"] = Format;
        }
        return o;
    }
}
