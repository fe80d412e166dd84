using System;
using System.Collections.Generic;

namespace C64UManager.Core.DirArt;

/// <summary>
/// A saved painting preset: its lines plus metadata (name, description, timestamp, schema version).
/// A <see cref="IsSeparator"/> preset is a palette marker.
/// </summary>
public sealed record DirArtPreset
{
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    /// <summary>
    /// Defaults to the time of construction unless set, so a loaded preset must set it to keep its
    /// own timestamp.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// New presets default to schema version 1.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    /// <summary>
    /// Starts empty rather than null, so callers can enumerate Lines without a null check.
    /// </summary>
    public List<DirArtPresetLine> Lines { get; init; } = new();
    public bool IsSeparator { get; init; }
}
