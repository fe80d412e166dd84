using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using C64UManager.Core.Disk;

namespace C64UManager.Core.Tape;

/// <summary>
/// Builder for a new T64 archive — covers the "author produces N PRGs and ships them as a
/// bundle" workflow.
/// <para>
/// Directory slots can be added until the archive's maximum entry count is reached. The data
/// area after the directory grows as we append; we compute each entry's data-window offset
/// at <see cref="ToBytes"/> time, so callers don't need to know the layout until then.
/// </para>
/// <para>
/// We emit the straightforward "directory in slot order, data appended in slot order"
/// layout — the reader doesn't care, and the resulting bytes are easier to eyeball in a hex
/// viewer when something goes sideways.
/// </para>
/// </summary>
public sealed class T64Writer
{
    private readonly List<PendingEntry> _entries = new();
    private byte[] _archiveNameAscii;
    private int _maxEntries;

    private T64Writer(byte[] archiveNameAscii, int maxEntries)
    {
        _archiveNameAscii = archiveNameAscii;
        _maxEntries = maxEntries;
    }

    /// <summary>
    /// Create a new archive with capacity for <paramref name="maxEntries"/> populated entries.
    /// The directory is fixed-size at creation time — a T64 allocates space for
    /// <c>maxEntries</c> 32-byte slots up front, so writers can't grow it later.
    /// </summary>
    public static T64Writer Create(string archiveName, int maxEntries = 30)
    {
        if (maxEntries is <= 0 or > 0xFFFF)
        {
            throw new CbmConstraintViolationException(
                $"maxEntries must be 1..65535; got {maxEntries}.");
        }

        return new T64Writer(PadAscii(archiveName, T64Image.ArchiveNameLength), maxEntries);
    }

    /// <summary>
    /// Load an existing archive from bytes into a fresh writer — all entries preserved, free
    /// slots up to the archive's maximum available for new <see cref="AddPrg"/> calls, so
    /// entries can be appended without rebuilding the archive by hand.
    /// </summary>
    public static T64Writer Open(byte[] bytes)
    {
        var parsed = T64Image.Open(bytes);
        // Slot capacity is taken from the parsed header, so an opened archive can never exceed its
        // original maxEntries.
        var writer = new T64Writer(parsed.ArchiveNameBytes, parsed.MaxEntries);
        // Only entries the reader accepted are carried over; skipped slots are dropped, and
        // surviving entries are packed into the lowest slots.
        foreach (var entry in parsed.Entries)
        {
            var bytesData = parsed.ReadFileRaw(entry);
            // Only the three low type bits come back from CbmType, so other bits of the original
            // byte are lost; closed and locked are restored from the flags.
            var cbm = (byte)((byte)entry.CbmType
                | (entry.Closed ? 0x80 : 0)
                | (entry.Locked ? 0x40 : 0));
            writer._entries.Add(new PendingEntry(
                Kind: entry.Kind,
                CbmType: cbm,
                Closed: entry.Closed,
                Locked: entry.Locked,
                StartAddress: entry.StartAddress,
                NameBytes: entry.NameBytes,
                Data: bytesData));
        }

        return writer;
    }

    /// <summary>
    /// Append a PRG entry. The name is ASCII and may be at most 16 bytes; longer names are
    /// rejected. The returned <see cref="T64Entry"/> is the placeholder we'd store in a
    /// directory view — callers reading back the writer's output won't see this exact
    /// instance (the layout is recomputed at <see cref="ToBytes"/> time) but the field
    /// values match.
    /// </summary>
    public T64Entry AddPrg(string name, ushort loadAddress, ReadOnlySpan<byte> data)
    {
        // Checked before name validation, so a full archive reports full even for a bad name.
        if (_entries.Count >= _maxEntries)
        {
            throw new CbmConstraintViolationException(
                $"Archive is full ({_maxEntries} entries).");
        }

        if (data.Length == 0)
        {
            throw new CbmConstraintViolationException(
                "PRG data must be at least 1 byte.");
        }

        var nameBytes = PadAscii(name, T64Image.FileNameLength);
        // Names are compared after space padding, so "A" and "A " collide, and the comparison is
        // case-sensitive.
        if (_entries.Any(e => AsciiNamesEqual(e.NameBytes, nameBytes)))
        {
            throw new CbmConstraintViolationException(
                $"A file named '{name}' already exists in the archive.");
        }

        // Copied because the span may point at caller memory that changes after this call.
        var copy = data.ToArray();
        _entries.Add(new PendingEntry(
            Kind: T64EntryKind.NormalTapeFile,
            CbmType: 0x82, // 2 = PRG, 0x80 = closed
            Closed: true,
            Locked: false,
            StartAddress: loadAddress,
            NameBytes: nameBytes,
            Data: copy));

        // Not truncated to 16 bits here, while ToBytes writes it as a ushort, so data running past
        // 0xFFFF wraps in the file.
        var end = loadAddress + copy.Length;
        return new T64Entry(
            Kind: T64EntryKind.NormalTapeFile,
            CbmType: CbmFileType.PRG,
            Closed: true,
            Locked: false,
            StartAddress: loadAddress,
            EndAddressDeclared: end,
            OffsetInFile: 0,
            ActualLength: copy.Length,
            Name: System.Text.Encoding.ASCII.GetString(nameBytes).TrimEnd(' ', '\0'),
            NameBytes: nameBytes);
    }

    /// <summary>
    /// Remove an entry from the writer's in-memory list. The next <see cref="ToBytes"/> call
    /// will produce an archive without it. Entries are matched by name and start address;
    /// a locked entry can only be removed when the caller's entry is locked too.
    /// </summary>
    public void Remove(T64Entry entry)
    {
        // The first match wins; because AddPrg refuses duplicate names, at most one pending entry
        // matches a given name.
        var idx = _entries.FindIndex(e => AsciiNamesEqual(e.NameBytes, entry.NameBytes)
            && e.StartAddress == entry.StartAddress);
        if (idx < 0)
        {
            throw new CbmConstraintViolationException($"Entry '{entry.Name}' not found in archive.");
        }

        var pending = _entries[idx];
        if (pending.Locked && !entry.Locked)
        {
            throw new CbmConstraintViolationException(
                $"Cannot remove '{entry.Name}': entry is locked.");
        }

        _entries.RemoveAt(idx);
    }

    /// <summary>
    /// Render the archive to bytes. Layout: 64-byte header + <c>maxEntries × 32</c>-byte
    /// directory + concatenated data. Each entry's <c>offsetInFile</c> is its position in
    /// the data area, which is independent of its slot index.
    /// </summary>
    public byte[] ToBytes()
    {
        var directorySize = T64Image.HeaderLength + (_maxEntries * T64Image.EntryRecordLength);
        var dataSize = _entries.Sum(e => e.Data.Length);
        // The full directory is reserved even for unused slots, since the reader walks maxEntries
        // slots.
        var output = new byte[directorySize + dataSize];

        // Header.
        var sigBytes = System.Text.Encoding.ASCII.GetBytes(T64Image.CanonicalSignature);
        Array.Copy(sigBytes, output, sigBytes.Length);
        // The version written is fixed and does not carry over from an opened archive.
        BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(0x20, 2), 0x0101); // version
        BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(0x22, 2), (ushort)_maxEntries);
        BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(0x24, 2), (ushort)_entries.Count);
        Array.Copy(_archiveNameAscii, 0, output, destinationIndex: 0x28, length: T64Image.ArchiveNameLength);

        // Directory + data, walked in slot order.
        var dataCursor = directorySize;
        for (var i = 0; i < _maxEntries; i++)
        {
            var slotStart = T64Image.HeaderLength + (i * T64Image.EntryRecordLength);
            // Entries fill slots 0 to Count − 1 in list order; later slots stay all zero, which
            // the reader treats as free.
            if (i < _entries.Count)
            {
                var e = _entries[i];
                output[slotStart] = (byte)e.Kind;
                output[slotStart + 1] = e.CbmType;
                BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(slotStart + 2, 2), (ushort)e.StartAddress);
                // End address is start plus length and can wrap past 0xFFFF, in which case the
                // reader falls back to the neighbour window.
                BinaryPrimitives.WriteUInt16LittleEndian(
                    output.AsSpan(slotStart + 4, 2), (ushort)(e.StartAddress + e.Data.Length));
                BinaryPrimitives.WriteUInt32LittleEndian(
                    output.AsSpan(slotStart + 8, 4), (uint)dataCursor);
                Array.Copy(e.NameBytes, 0, output, slotStart + 0x10, T64Image.FileNameLength);

                Array.Copy(e.Data, 0, output, dataCursor, e.Data.Length);
                dataCursor += e.Data.Length;
            }
        }

        return output;
    }

    private static byte[] PadAscii(string s, int width)
    {
        var src = System.Text.Encoding.ASCII.GetBytes(s);
        // Byte count rather than character count is checked; non-ASCII characters become single
        // replacement bytes.
        if (src.Length > width)
        {
            throw new CbmConstraintViolationException(
                $"Name '{s}' is {src.Length} bytes; the maximum is {width}.");
        }

        var dst = new byte[width];
        Array.Copy(src, dst, src.Length);
        for (var i = src.Length; i < width; i++)
        {
            // Padded with spaces, not nul, and the reader trims both.
            dst[i] = 0x20;
        }

        return dst;
    }

    private static bool AsciiNamesEqual(byte[] a, byte[] b)
    {
        if (a.Length != b.Length)
        {
            return false;
        }

        for (var i = 0; i < a.Length; i++)
        {
            if (a[i] != b[i])
            {
                return false;
            }
        }

        return true;
    }

    private sealed record PendingEntry(
        T64EntryKind Kind,
        byte CbmType,
        bool Closed,
        bool Locked,
        int StartAddress,
        byte[] NameBytes,
        byte[] Data);
}
