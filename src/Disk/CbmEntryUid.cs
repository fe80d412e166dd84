using System.Security.Cryptography;

namespace C64UManager.Core.Disk;

/// <summary>
/// Helpers for computing a per-entry 128-bit identifier.
///
/// <para>
/// The UID is <c>SHA256(diskBytesHash ‖ track ‖ sector ‖ slot ‖ rawName ‖
/// type ‖ startTrack ‖ startSector)</c> truncated to 16 bytes.
/// Any change to the image changes the disk hash and therefore every
/// entry's UID.
/// </para>
/// </summary>
public static class CbmEntryUid
{
    /// <summary>SHA-256 hash of the whole disk image — call once per image and pass it to each <see cref="Compute"/> call.</summary>
    public static byte[] HashDiskBytes(ReadOnlySpan<byte> diskBytes) =>
        SHA256.HashData(diskBytes);

    public static Guid Compute(
        ReadOnlySpan<byte> diskHash,
        DirLoc dirLoc,
        ReadOnlySpan<byte> nameBytes,
        CbmFileType type,
        int startTrack,
        int startSector)
    {
        // Layout: 32-byte disk hash, track, sector, slot, 16 name bytes, type, start track, start
        // sector, 54 bytes in all.
        Span<byte> buf = stackalloc byte[32 + 3 + 16 + 1 + 1 + 1];
        // Needs a full 32-byte SHA-256 digest; a shorter span throws.
        diskHash.Slice(0, 32).CopyTo(buf);
        buf[32] = (byte)dirLoc.Track;
        buf[33] = (byte)dirLoc.Sector;
        buf[34] = (byte)dirLoc.Slot;
        var name16 = buf.Slice(35, 16);
        // Names shorter than 16 bytes leave the rest of the field zero from stackalloc; longer
        // names are cut to 16.
        nameBytes.Slice(0, Math.Min(16, nameBytes.Length)).CopyTo(name16);
        buf[51] = (byte)type;
        buf[52] = (byte)startTrack;
        buf[53] = (byte)startSector;
        Span<byte> sha = stackalloc byte[32];
        SHA256.HashData(buf, sha);
        // The first 16 digest bytes form the Guid.
        return new Guid(sha.Slice(0, 16));
    }
}
