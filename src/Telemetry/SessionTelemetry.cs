namespace C64UManager.Core.Telemetry;

/// <summary>
/// Process-wide registry for the session counters that are read when a crash is
/// captured; null when nothing has been registered.
/// </summary>
public static class SessionTelemetry
{
    /// <summary>
    /// Callers must handle null; nothing here registers a default.
    /// </summary>
    public static ISessionCounters? Counters { get; set; }
}
