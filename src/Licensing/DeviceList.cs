/*
 * Pairs a device limit with a read-only list of device entries.
 */
using System.Collections.Generic;

namespace C64UManager.Core.Licensing;

public sealed record DeviceList(
    int MaxDevices,
    IReadOnlyList<DeviceInfo> Devices
);
