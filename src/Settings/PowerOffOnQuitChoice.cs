namespace C64UManager.Core.Settings;

/// <summary>
/// Config-backed type for the <c>AppSettings.PowerOffOnQuitChoice</c> string.
/// Round-trips with the C# default <see cref="PowerOff"/>.
/// </summary>
public enum PowerOffOnQuitChoice
{
    /// <summary>Power the C64 Ultimate off after the configured quit delay (default).</summary>
    PowerOff,

    /// <summary>Leave the C64 Ultimate running when the app quits.</summary>
    LeaveOn,
}
