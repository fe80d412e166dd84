namespace C64UManager.Core.Settings;

/// <summary>
/// Config-backed type for
/// <c>AppSettings.AdvancedKeyboardPastePaneMode</c>. Round-trips with the
/// C# default <see cref="CrossPane"/>.
/// <para>
/// Where inside the chosen pane the paste lands is decided by
/// <see cref="PasteSubSurfaceMode"/>; the two settings are independent.
/// </para>
/// </summary>
public enum PastePaneMode
{
    /// <summary>Cmd+Shift+V = send to the OTHER unlocked pane.</summary>
    CrossPane,

    /// <summary>Cmd+Shift+V = send to the LOCKED ORIGIN pane (explicit opt-in).</summary>
    IntraPane,

    /// <summary>Cmd+V = paste to wherever the cursor is right now; locks raise on commit.</summary>
    FollowFocus,
}
