namespace C64UManager.Core.Rest;

/// <summary>One config item's static ABOUT description. <c>Kind</c> decides how the UI
/// renders the value editor: a dropdown for enums, a slider for ranges,
/// a free-form field for text.</summary>
public sealed record ConfigItemSchema(
    string Category,
    string Name,
    ConfigItemKind Kind,
    IReadOnlyList<string>? Choices,
    long? Min,
    long? Max,
    string? Format,
    string? DefaultValue);

/// <summary>One config item's current value, paired with its schema for rendering.</summary>
public sealed record ConfigItemValue(
    ConfigItemSchema Schema,
    string? CurrentValue);
