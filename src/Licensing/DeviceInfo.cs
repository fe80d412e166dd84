/*
 * Immutable record describing one device: its hardware hash, name, platform, first and last seen
 * times, and a current flag.
 */
using System;

namespace C64UManager.Core.Licensing;

public sealed record DeviceInfo(
    string HardwareHash,
    string DeviceName,
    string Platform,
    DateTime FirstSeen,
    DateTime LastSeen,
    bool IsCurrent
);
