using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using C64UManager.Core.Disk;

namespace C64UManager.Core.Tape;

/// <summary>
/// Read side of a T64 tape archive — the <c>.t64</c> container format used by C64 emulators
/// to ship a small bundle of PRGs without disk-image overhead. The format is approximately
/// tape-shaped (32-byte directory records followed by raw PRG data) but stripped down: no
/// GCR encoding, no leadin, no checksums.
/// <para>
/// Layout (all multi-byte fields little-endian):
/// </para>
/// <code>
/// offset length  field                description
/// 0x00   32      signature            ASCII "C64S tape file" + padding to 32 bytes. We also
///                                     accept the "C64S tape image file", "C64 tape image
///                                     file" and "C64 tape file" variants.
/// 0x20   2       version              ushort.
/// 0x22   2       maxEntries           ushort. The directory reserves space for this many
///                                     32-byte records — it's a fixed allocation, not a
///                                     count of how many entries actually exist.
/// 0x24   2       usedEntries          ushort. Count of active entries (the writer's promise,
///                                     not necessarily the truth).
/// 0x26   2       (reserved)
/// 0x28   24      archiveName          ASCII, space-padded. The tape's internal name.
/// 0x40   …       directory records    one 32-byte record per entry slot, in slot order.
/// </code>
/// Each directory record (per entry):
/// <code>
/// +0  byte  fileType         00 free / 01 normal tape / 02 save-with-header / 03 end-of-tape
/// +1  byte  cbmFileType      low 3 bits: 1 SEQ / 2 PRG / 3 USR / 4 REL.
///                             Bit 7 set = closed, bit 6 set = locked.
/// +2  ushort startAddress     load address; for tape-style entries this is where the data
///                             lands in C64 memory. Round-tripped by the writer.
/// +4  ushort endAddress       one past the last byte; informational only.
/// +8  uint32 offsetInFile     absolute byte offset of this entry's data window.
/// +12 ushort actualLength     not relied upon; lengths are derived from neighbouring offsets.
/// +14 byte   reserved
/// +15 byte   padding
/// +16 16 bytes fileName       ASCII, space-padded, nul-terminated if shorter.
/// </code>
/// </summary>
public sealed class T64Image
{
    /// <summary>Length of the on-disk T64 header that precedes every directory record.</summary>
    public const int HeaderLength = 64;
    /// <summary>Length of a single directory record in the index block.</summary>
    public const int EntryRecordLength = 32;
    /// <summary>Length of the leading signature block ("C64S tape file" + space padding).</summary>
    public const int SignatureLength = 32;
    /// <summary>Length of the archive-name field inside the header.</summary>
    public const int ArchiveNameLength = 24;
    /// <summary>Length of each entry's name field inside the 32-byte directory record.</summary>
    public const int FileNameLength = 16;

    // Several signature prefixes appear in real-world T64 files; all denote the same container.
    /// <summary>Canonical T64 signature emitted by the writer.</summary>
    public const string CanonicalSignature = "C64S tape file";
    private static readonly string[] AcceptedSignaturePrefixes = new[]
    {
        CanonicalSignature,
        "C64S tape image file",
        "C64 tape image file",
        "C64 tape file",
    };

    private readonly byte[] _bytes;

    /// <summary>Archive signature string, typically <c>"C64S tape file"</c>.</summary>
    public string Signature { get; }
    /// <summary>Header version field.</summary>
    public ushort Version { get; }
    /// <summary>Declared maximum entry slots in the allocation.</summary>
    public ushort MaxEntries { get; }
    /// <summary>Declared count of populated directory records.</summary>
    public ushort UsedEntriesDeclared { get; }
    /// <summary>Archive name decoded from the ASCII header field.</summary>
    public string ArchiveName { get; }
    /// <summary>Raw archive name bytes from the header field.</summary>
    public byte[] ArchiveNameBytes { get; }

    /// <summary>Populated directory entries in slot order.</summary>
    public IReadOnlyList<T64Entry> Entries { get; }

    private T64Image(
        byte[] bytes,
        string signature,
        ushort version,
        ushort maxEntries,
        ushort usedDeclared,
        string archiveName,
        byte[] archiveNameBytes,
        IReadOnlyList<T64Entry> entries)
    {
        _bytes = bytes;
        Signature = signature;
        Version = version;
        MaxEntries = maxEntries;
        UsedEntriesDeclared = usedDeclared;
        ArchiveName = archiveName;
        ArchiveNameBytes = archiveNameBytes;
        Entries = entries;
    }

    /// <summary>Parse a T64 archive from a stream, including the directory and per-entry ranges.</summary>
    public static T64Image Open(Stream stream) => Open(CbmSectorIo.ToArray(stream));

    /// <summary>
    /// Parse a T64 archive from raw bytes. Tolerant of authoring-tool quirks: off-by-one in
    /// <c>usedEntries</c>, missing <c>archiveName</c>, leftover junk in the reserved bytes.
    /// Strict about the signature; entries whose data offset falls outside the file are skipped.
    /// </summary>
    public static T64Image Open(byte[] bytes)
    {
        if (bytes.Length < HeaderLength)
        {
            throw new InvalidDataException(
                $"Truncated T64 image: {bytes.Length} bytes, header alone is {HeaderLength}.");
        }

        // Trailing nul and space padding is trimmed first, so a signature padded either way still
        // compares against the prefixes.
        var sigRaw = System.Text.Encoding.ASCII.GetString(bytes, index: 0, count: SignatureLength)
            .TrimEnd('\0', ' ');
        // StartsWith without a StringComparison argument compares culture-sensitively; the
        // accepted list holds both "C64S tape image file" and "C64S tape file" because a longer
        // prefix does not match a shorter trimmed signature.
        var matchedPrefix = AcceptedSignaturePrefixes.Any(p => sigRaw.StartsWith(p));
        if (!matchedPrefix)
        {
            throw new InvalidDataException(
                $"Unrecognised T64 signature '{sigRaw}'.");
        }

        // bytes 0x20..0x27: version(2), maxEntries(2), usedEntries(2), reserved(2). All little-endian.
        var version = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(0x20, 2));
        var maxEntries = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(0x22, 2));
        var usedDeclared = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(0x24, 2));

        var archiveNameBytes = bytes.AsSpan(0x28, ArchiveNameLength).ToArray();
        var archiveName = System.Text.Encoding.ASCII.GetString(archiveNameBytes).TrimEnd(' ', '\0');

        // Walk the directory in slot order. Free slots have file_type 0 and an arbitrary
        // offsetInFile — never treat them as real entries.
        var rawEntries = new List<RawEntry>();
        // The walk is bounded by the declared slot allocation rather than usedEntries, so an
        // understated used count never hides a real entry.
        for (var i = 0; i < maxEntries; i++)
        {
            var slotStart = HeaderLength + (i * EntryRecordLength);
            // Example: maxEntries 30 needs 64 + 30 × 32 = 1024 bytes; a 500-byte file yields at
            // most slots 0 to 13.
            if (slotStart + EntryRecordLength > bytes.Length)
            {
                // The file ends before the declared directory does. Stop walking.
                break;
            }

            var kind = (T64EntryKind)bytes[slotStart];
            var cbm = bytes[slotStart + 1];
            var start = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(slotStart + 2, 2));
            var end = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(slotStart + 4, 2));
            // Read as signed, so an offset of 0x80000000 or more comes back negative and fails the
            // range check below.
            var dataOffset = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(slotStart + 8, 4));

            if (kind == T64EntryKind.Free)
            {
                continue;
            }

            // A data offset equal to the file length is kept as an empty window; anything inside
            // the 64-byte header is rejected.
            if (dataOffset < HeaderLength || dataOffset > bytes.Length)
            {
                // Empty-window entries (dataOffset == bytes.Length) are legal. Anything inside the
                // header or strictly past EOF is skipped.
                continue;
            }

            var nameBytes = bytes.AsSpan(slotStart + 16, FileNameLength).ToArray();
            rawEntries.Add(new RawEntry(
                Index: i,
                Kind: kind,
                CbmType: cbm,
                StartAddress: start,
                EndAddress: end,
                DataOffset: dataOffset,
                NameBytes: nameBytes));
        }

        // Sort by data offset. The directory is a positional index and the data need not be
        // laid out in slot order. Sorting here lets us derive each entry's length from its
        // neighbours' offsets, which doesn't depend on the directory's actualLength being
        // accurate.
        var sortedByOffset = rawEntries
            .Where(static r => r.Kind != T64EntryKind.Free)
            .OrderBy(static r => r.DataOffset)
            .ToList();

        // Derive each entry's actual data length from neighbouring offsets. The directory's
        // endAddress field (start_address + actual_length) is unreliable — some authors emit
        // endAddress = 0 — so compute length as (next-higher offsetInFile) − (this offset),
        // and prefer endAddress − startAddress only when it fits inside that window.
        var resolvedLength = new Dictionary<int, int>();
        for (var i = 0; i < sortedByOffset.Count; i++)
        {
            var entry = sortedByOffset[i];
            // The last entry by offset runs to end of file, so trailing bytes after it are
            // attributed to that entry.
            var nextOffset = i + 1 < sortedByOffset.Count
                ? sortedByOffset[i + 1].DataOffset
                : bytes.Length;
            // An endAddress of 0 or at or below startAddress gives no usable length, and the
            // neighbour window is used instead.
            var endAddrLen = entry.EndAddress > entry.StartAddress
                ? entry.EndAddress - entry.StartAddress
                : 0;
            // Two entries sharing one offset get a window of 0 for the earlier one; Max keeps it
            // from going negative.
            var neighbourLen = Math.Max(0, nextOffset - entry.DataOffset);
            // Example: offsets 1024 and 3072 give a window of 2048; start 0x0801 and end 0x1001
            // give 2048 too, so 2048 is used. An end of 0x2001 (6144) overruns the window and the
            // window wins.
            var actualLength = endAddrLen > 0 && endAddrLen <= neighbourLen
                ? endAddrLen
                : neighbourLen;
            // The long cast keeps an offset near int.MaxValue plus a length from overflowing
            // before the comparison.
            if ((long)entry.DataOffset + actualLength > bytes.Length)
            {
                actualLength = Math.Max(0, bytes.Length - entry.DataOffset);
            }

            // Keyed by slot index, which is unique, whereas data offsets may repeat.
            resolvedLength[entry.Index] = actualLength;
        }

        var entries = new List<T64Entry>();
        // Output stays in slot order even though lengths were computed in offset order.
        foreach (var raw in rawEntries)
        {
            if (raw.Kind == T64EntryKind.Free)
            {
                continue;
            }

            var name = System.Text.Encoding.ASCII.GetString(raw.NameBytes).TrimEnd(' ', '\0');
            // Unknown type codes 0, 5, 6 and 7 are reported as PRG.
            var rawType = raw.CbmType & 0x07;
            var cbmType = rawType switch
            {
                1 => CbmFileType.SEQ,
                2 => CbmFileType.PRG,
                3 => CbmFileType.USR,
                4 => CbmFileType.REL,
                _ => CbmFileType.PRG,
            };
            // A type byte of exactly 0 is reported as closed.
            var closed = (raw.CbmType & 0x80) != 0 || raw.CbmType == 0;
            var locked = (raw.CbmType & 0x40) != 0;

            entries.Add(new T64Entry(
                Kind: raw.Kind,
                CbmType: cbmType,
                Closed: closed,
                Locked: locked,
                StartAddress: raw.StartAddress,
                EndAddressDeclared: raw.EndAddress,
                OffsetInFile: raw.DataOffset,
                ActualLength: resolvedLength[raw.Index],
                Name: name,
                NameBytes: raw.NameBytes));
        }

        // The original byte array is kept, not copied, so changes the caller makes to it later
        // show up in ReadFileRaw and ToBytes.
        return new T64Image(bytes, sigRaw, version, maxEntries, usedDeclared, archiveName, archiveNameBytes, entries);
    }

    /// <summary>
    /// Extract the raw data window of a directory entry (no headers, no PRG wrapper). For
    /// SEQ or USR entries this is the body bytes; for PRG entries this is the executable
    /// bytes without the load address. Throws <see cref="InvalidDataException"/> on malformed
    /// bounds.
    /// </summary>
    public byte[] ReadFileRaw(T64Entry entry)
    {
        // Entries from Open already pass this check; it guards entries built by callers with
        // arbitrary offsets and lengths.
        if (entry.OffsetInFile < 0
            || entry.ActualLength < 0
            || (long)entry.OffsetInFile + entry.ActualLength > _bytes.Length)
        {
            throw new InvalidDataException(
                $"T64 entry '{entry.Name}' has an out-of-range data window " +
                $"(offset {entry.OffsetInFile}, length {entry.ActualLength}, image {_bytes.Length} bytes).");
        }

        var output = new byte[entry.ActualLength];
        Array.Copy(_bytes, entry.OffsetInFile, output, 0, entry.ActualLength);
        return output;
    }

    /// <summary>
    /// Extract an entry's data window re-wrapped as a PRG body: 2-byte load address (low, high)
    /// + data bytes. The directory's per-entry <c>startAddress</c> field is treated as the
    /// load address and prepended; the data window is appended unchanged.
    /// </summary>
    public byte[] ReadFileAsPrg(T64Entry entry)
    {
        var raw = ReadFileRaw(entry);
        var output = new byte[raw.Length + 2];
        // Load address is written low byte then high byte, matching the PRG header order.
        output[0] = (byte)(entry.StartAddress & 0xFF);
        output[1] = (byte)((entry.StartAddress >> 8) & 0xFF);
        Array.Copy(raw, 0, output, destinationIndex: 2, length: raw.Length);
        return output;
    }

    /// <summary>
    /// Return a copy of the image bytes exactly as they were read.
    /// </summary>
    public byte[] ToBytes()
    {
        // Returns a copy so callers cannot alter the buffer later reads depend on.
        var output = new byte[_bytes.Length];
        Array.Copy(_bytes, output, _bytes.Length);
        return output;
    }

    private sealed record RawEntry(
        int Index,
        T64EntryKind Kind,
        byte CbmType,
        int StartAddress,
        int EndAddress,
        int DataOffset,
        byte[] NameBytes);
}
