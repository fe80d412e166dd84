using System;
using C64UManager.Core.Disk;

namespace C64UManager.Core.DirArt;

/// <summary>
/// One directory line of a preset: the 16 name bytes plus the entry fields they are written with.
/// </summary>
public sealed record DirArtPresetLine
{
    public byte[] NameBytes { get; init; } = Array.Empty<byte>();
    public CbmFileType Type { get; init; }
    public int Blocks { get; init; }
    public bool Locked { get; init; }
    public bool Closed { get; init; }
}
