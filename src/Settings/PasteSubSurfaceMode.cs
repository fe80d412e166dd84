namespace C64UManager.Core.Settings;

/// <summary>
/// Config-backed type for
/// <c>AppSettings.AdvancedKeyboardPasteSubSurfaceMode</c>. Round-trips
/// with the C# default <see cref="PreferDiskImage"/>.
/// <para>
/// Default <see cref="PreferDiskImage"/> means: if a disk image is
/// currently visible in either eligible sub-surface, target it regardless
/// of which sub-surface has input focus. Users opt into
/// <see cref="FollowActiveSubSurface"/> to follow focus instead.
/// </para>
/// </summary>
public enum PasteSubSurfaceMode
{
    /// <summary>If a disk image is visible in either eligible sub-surface,
    /// target it. (Default.)</summary>
    PreferDiskImage,

    /// <summary>Target the sub-surface that has input focus, e.g. to paste
    /// into a drive root rather than into an existing image.</summary>
    FollowActiveSubSurface,
}
