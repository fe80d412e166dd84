namespace C64UManager.Core.Disk;

/// <summary>
/// Metadata for a single halftrack in a G64 image.
/// </summary>
/// <param name="HalftrackIndex">Zero-based index (0 = track 1.0, 1 = track 1.5, ...).</param>
/// <param name="Label">Human-readable label, e.g. "1.0", "1.5".</param>
/// <param name="OffsetInFile">Absolute byte offset of the track data in the G64 file (0 = empty).</param>
/// <param name="DataLength">Length of GCR data in bytes (0 for empty tracks).</param>
/// <param name="SpeedZone">Optional speed‑zone for this track (0‑3), or null if unspecified.</param>
public sealed record G64Track(
    int HalftrackIndex,
    string Label,
    int OffsetInFile,
    int DataLength,
    int? SpeedZone
);
