namespace C64UManager.Core.Settings;

/// <summary>How disk image directory listings are rendered.</summary>
public enum D64DisplayStyle
{
    /// <summary>
    /// Selects PETSCII glyphs or plain host text for directory listings.
    /// </summary>
    C64Petscii,
    WindowsPlain,
}
