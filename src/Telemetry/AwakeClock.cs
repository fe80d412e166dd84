using System.Runtime.InteropServices;

namespace C64UManager.Core.Telemetry;

/// <summary>AWAKE-time clock (seconds since boot that EXCLUDE sleeping/hibernating): the native unbiased
/// interrupt time on Windows. Returns null when the platform API is unavailable/fails — callers fall back
/// to their own clock.</summary>
internal static class AwakeClock
{
    /// <summary>Returns unbiased interrupt seconds (100-ns ticks ÷ 10 000 000), or null off the Windows
    /// native path.</summary>
    public static long? NowSeconds()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // The API reports 100 ns units, so 36,000,000,000 ticks becomes 3,600 seconds; the
            // division truncates toward whole seconds.
            return QueryUnbiasedInterruptTime(out var unbiased100ns)
                ? (long)(unbiased100ns / 10_000_000UL)
                : null;
        }
        catch
        {
            // A failed interop call, such as a missing entry point, yields null so that callers
            // use their own clock.
            return null;
        }
    }

    [DllImport("kernel32.dll", SetLastError = false)]
    private static extern bool QueryUnbiasedInterruptTime(out ulong unbiasedTime100ns);
}
