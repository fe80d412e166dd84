namespace C64UManager.Core.Settings;

/// <summary>
/// Config-backed enum shared by the shortcut-lockout settings.
/// Round-trips C# default <see cref="Enabled"/>.
/// </summary>
public enum ShortcutMode
{
    /// <summary>
    /// Wire the shortcut chord to the surface. Default.
    /// </summary>
    Enabled,

    /// <summary>
    /// Skip the surface's shortcut chord wiring.
    /// </summary>
    Disabled = 2,
}
