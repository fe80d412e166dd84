namespace C64UManager.Core.Settings;

/// <summary>
/// Config-backed type for AppSettings.LayoutSafeMode.
/// Round-trips with the C# default <see cref="Off"/>.
/// </summary>
public enum SafeMode
{
    /// <summary>No safe mode.</summary>
    Off,

    /// <summary>Local image file-opening entry points fail closed.</summary>
    Images,

    /// <summary>Remote-dispatch surfaces fail closed.</summary>
    Remote,

    /// <summary>Both local image file-opening entry points and remote-dispatch surfaces fail closed.</summary>
    ImagesAndRemote,

    /// <summary>All guarded surfaces fail closed.</summary>
    Everything,
}
