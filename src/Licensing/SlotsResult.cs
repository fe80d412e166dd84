/*
 * Holds the slot list read from JSON, pairing a maxDevices limit with its slots array.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace C64UManager.Core.Licensing;

public sealed record SlotsResult(
    [property: JsonPropertyName("maxDevices")] int MaxDevices,
    [property: JsonPropertyName("slots")]      IReadOnlyList<MeSlot> Slots
);
