namespace C64UManager.Core.Settings;

/// <summary>
/// Width mode for the hex viewer, persisted to the <c>HexViewerWidthMode</c> config entry.
/// </summary>
public enum HexViewerWidthMode
{
    /// <summary>Width chosen automatically. This is the default.</summary>
    Auto,

    /// <summary>Single width.</summary>
    Single,

    /// <summary>Double width.</summary>
    Double,
}
