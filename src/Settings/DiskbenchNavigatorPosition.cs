namespace C64UManager.Core.Settings;

/// <summary>Where the Diskbench navigator is placed.</summary>
public enum DiskbenchNavigatorPosition
{
    /// <summary>
    /// Placement of the Diskbench navigator in the layout.
    /// </summary>
    Left,
    Center,
}
