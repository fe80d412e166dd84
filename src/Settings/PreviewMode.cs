namespace C64UManager.Core.Settings;

/// <summary>
/// Config-backed type for
/// <c>AppSettings.LayoutPreviewMode</c>.
/// </summary>
public enum PreviewMode
{
    /// <summary>
    /// Off hides the preview; the other values pick its size.
    /// </summary>
    Off,
    Half,
    Full,
    Mid,
}
