/*
 * Holds one device slot as read from JSON, mapping camelCase keys onto the record's properties.
 * Unlike DeviceInfo, it carries no current-device flag.
 */
using System;
using System.Text.Json.Serialization;

namespace C64UManager.Core.Licensing;

/// <summary>
/// Each attribute targets the generated property, so System.Text.Json uses the exact key spelled in
/// the attribute.
/// </summary>
public sealed record MeSlot(
    [property: JsonPropertyName("hardwareHash")] string HardwareHash,
    [property: JsonPropertyName("deviceName")]   string DeviceName,
    [property: JsonPropertyName("platform")]     string Platform,
    [property: JsonPropertyName("firstSeen")]    DateTime FirstSeen,
    [property: JsonPropertyName("lastSeen")]     DateTime LastSeen
);
