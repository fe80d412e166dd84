namespace C64UManager.Core.Rest;

/// <summary>
/// Classification detected from the raw JSON value of a config item.
/// Drives which editor the ConfigPanel renders.
/// </summary>
public enum ConfigItemKind
{
    /// <summary>
    /// Kind is read from the JSON value's shape, so an item whose value shape changes switches
    /// editor.
    /// </summary>
    Bool,
    Enum,
    Preset,
    Integer,
    String,
    /// <summary>Kind could not be classified.</summary>
    Unknown,
}
