namespace C64UManager.Core.Settings;

/// <summary>Colour theme of the application.</summary>
public enum AppTheme
{
    /// <summary>
    /// System follows the operating system's theme.
    /// </summary>
    System,
    Light,
    Dark,
}
