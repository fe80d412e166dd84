namespace C64UManager.Core.Licensing;

public interface IMachineFingerprintProvider
{
    /// <summary>
    /// HardwareHash is the device identity sent to slot registration and release.
    /// </summary>
    MachineFingerprint Compute();
}

public record MachineFingerprint(
    string MacAddress,
    string VolumeSerial,
    string CpuId,
    string HardwareHash,
    string DeviceName,
    string Platform,
    string OsVersion);
