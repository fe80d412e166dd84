using System;
using System.Collections.Generic;
using System.IO;

namespace C64UManager.Core.Disk;

public sealed class D64Writer : CbmImageWriterBase
{
    // 1541 geometry. The directory + BAM live at track 18.
    private const int DirT = 18;
    private const int BamSector = 0;
    private const int FirstDirS = 1;

    private const int BamBitMap = 0x04;
    private const int BamDosVersion = 0x02;
    private const int BamDoubleSided = 0x03;

    // Active track count. Determines sectors-per-track table and BAM extent.
    private int _trackCount;
    private bool _hasErrorInfo;

    // DOS variant and its BAM/header layout (35/40/42 tracks).
    private D64DosVariant _variant;
    private D64BamOffsets _offsets;

    private const int FileInterleave = 10;
    private const int DirInterleave = 3;

    public D64Writer(byte[] bytes) : base(bytes)
    {
        // Tracks and error-map presence come from the byte length alone. The variant is detected
        // from the header sector so that layouts sharing a track count can be told apart.
        var (tracks, hasErr) = D64Image.ProbeSize(bytes.Length);
        // Auto-detect the DOS variant from the image itself; if nothing is detected,
        // fall back to the track-count default.
        var bam = new byte[256];
        // Track 18 sector 0 holds the header and BAM. Its offset is the sum of the sizes of tracks
        // 1-17, which is 17 * 21 * 256 = 91392.
        Array.Copy(bytes, TrackOffset(DirT), bam, 0, 256);
        var detected = D64DosVariantDetector.Detect(bam, tracks);
        if (detected.Candidates.Count > 1)
        {
            // Several variants fit the image equally well: refuse to guess.
            throw new AmbiguousD64VariantException(detected.Candidates);
        }
        // This fallback is used only when detection finds no match. Fixing the variant from the
        // track count means a 40-track image with nothing recognisable is treated as SpeedDOS.
        var variant = detected.Variant ?? tracks switch { 42 => D64DosVariant.Extended42, 40 => D64DosVariant.SpeedDOS40, _ => D64DosVariant.Standard35 };
        Init(tracks, hasErr, variant);
    }

    /// <summary>Open an existing image as a specific DOS variant rather than
    /// auto-detecting. The image's track count must match the one
    /// <paramref name="variant"/> requires.</summary>
    public D64Writer(byte[] bytes, D64DosVariant variant) : base(bytes)
    {
        var (tracks, hasErr) = D64Image.ProbeSize(bytes.Length);
        // A mismatch would place the BAM extension offsets past the tracks that exist, so it is
        // rejected before any state is set.
        if (D64DosVariantOffsets.RequiredTrackCount(variant) != tracks)
        {
            throw new InvalidDataException(
                $"D64 variant {variant} requires {D64DosVariantOffsets.RequiredTrackCount(variant)} tracks, " +
                $"but image has {tracks}.");
        }
        Init(tracks, hasErr, variant);
    }

    /// <summary>
    /// Used by CreateBlank, where the buffer is still all zeros and detection would find nothing.
    /// </summary>
    private D64Writer(byte[] bytes, int tracks, bool hasErr, D64DosVariant variant) : base(bytes)
    {
        Init(tracks, hasErr, variant);
    }

    private void Init(int tracks, bool hasErr, D64DosVariant variant)
    {
        _trackCount = tracks;
        _hasErrorInfo = hasErr;
        _variant = variant;
        _offsets = D64DosVariantOffsets.For(variant);
    }

    /// <summary>Allocate and format a blank image of the given track count.
    /// 35 = standard 1541, 40 = SpeedDOS extended, 42 = extended 42-track.
    /// The returned image has BAM exactly matching the active track count; extended
    /// tracks (36-40 / 36-42) live in their variant-specific BAM layout.</summary>
    public static D64Writer CreateBlank(int trackCount, ReadOnlySpan<byte> diskName, ReadOnlySpan<byte> diskId)
    {
        var variant = trackCount switch
        {
            35 => D64DosVariant.Standard35,
            40 => D64DosVariant.SpeedDOS40,
            42 => D64DosVariant.Extended42,
            _  => throw new CbmConstraintViolationException($"Unsupported track count {trackCount}; CreateBlank accepts 35, 40 or 42."),
        };
        return CreateBlank(variant, diskName, diskId);
    }

    public static D64Writer CreateBlank(D64DosVariant variant, ReadOnlySpan<byte> diskName, ReadOnlySpan<byte> diskId)
    {
        var trackCount = D64DosVariantOffsets.RequiredTrackCount(variant);
        // 35 tracks give 683 blocks, which is 174848 bytes. No error map is appended, so blank
        // images always have hasErr false.
        var bytes = new byte[ComputeBlockCount(trackCount) * 256];
        var img = new D64Writer(bytes, trackCount, false, variant);
        img.Format(diskName.ToArray(), diskId.ToArray());
        return img;
    }

    public D64DosVariant Variant => _variant;

    public override int TrackCount => _trackCount;

    protected override int SectorsInTrack(int track) => SectorsPerTrack[track];
    protected override int SectorOffset(int track, int sector) => TrackOffset(track) + sector * 256;

    protected override string FormatLabel => "D64";
    protected override string FormatName => "1541";
    protected override int DirTrack => DirT;
    protected override int FirstDirSector => FirstDirS;
    protected override (int Track, int Sector) HeaderLocation => (DirT, BamSector);
    protected override int HeaderNameOffset => _offsets.Name;
    protected override int HeaderIdOffset => _offsets.Id;

    public override void Format(byte[] diskName, byte[] diskId)
    {
        var name = CbmFormatConstraints.CanonicaliseDiskName(diskName);
        var id = CbmFormatConstraints.CanonicaliseDiskId(diskId);

        int byteCount = ComputeBlockCount(_trackCount) * 256;
        // Only the sector data is zeroed. Any error-map bytes after byteCount are handled
        // separately below.
        Array.Clear(Bytes, 0, byteCount);

        // Clear error map (if present) to OK.
        if (_hasErrorInfo)
        {
            int em = Bytes.Length - byteCount;
            // One status byte per block. 0x01 marks that block as read without error.
            for (int i = 0; i < em; i++) Bytes[byteCount + i] = 0x01;
        }

        var bam = new byte[256];
        bam[0] = DirT;
        bam[1] = FirstDirS;
        // Prologic40 is the only variant whose DOS version byte differs. The same byte is also
        // passed into the name/ID block below.
        bam[BamDosVersion] = _variant == D64DosVariant.Prologic40 ? (byte)0x50 : (byte)0x41;
        bam[BamDoubleSided] = 0x00;

        // Tracks 1..35 free-counts + bitmaps, all free.
        for (int t = 1; t <= Math.Min(_trackCount, 35); t++)
            WriteFreeBamEntry(bam, BamBitMap + (t - 1) * 4, SectorsPerTrack[t], 0x03, true);

        // Variant extended-track entries (tracks past 35).
        if (_offsets.ExtBitMap != 0)
        {
            for (int i = 0; i < _offsets.ExtBitMapEntries; i++)
            {
                // Extended entries use the same 4-byte format as tracks 1-35 and start at track
                // 36. Their count comes from the variant, not from _trackCount.
                int tr = 36 + i;
                int sectors = SectorsPerTrack[tr];
                WriteFreeBamEntry(bam, _offsets.ExtBitMap + i * 4, sectors, 0x03, true);
            }
        }

        WriteNameIdBlock(bam, _offsets.Name, _offsets.Id, name, id, 0x32, bam[BamDosVersion]);

        WriteSector(DirT, BamSector, bam);

        // Empty first directory sector.
        var dir = new byte[256];
        // A zero link track ends the chain. 0xFF in the second byte is the end offset for a full
        // sector.
        dir[0] = 0x00;
        dir[1] = 0xFF;
        WriteSector(DirT, FirstDirS, dir);

        // The header and the first directory sector are marked used only after the BAM has been
        // written, because AllocateSector updates the BAM that is on disk.
        AllocateSector(DirT, BamSector);
        AllocateSector(DirT, FirstDirS);
    }

    public override CbmEntry WriteRelFile(byte[] name, ReadOnlySpan<byte> data, byte recordLength, bool byteExact = false)
    {
        if (recordLength < 1 || recordLength > 254)
            throw new CbmConstraintViolationException($"REL record length must be 1-254; got {recordLength}.");

        var writtenName = CbmFormatConstraints.CanonicaliseFileName(name, byteExact);
        CbmDirectoryWriter.EnsureNoDuplicateName(this, DirT, FirstDirS, writtenName, null);

        // One side sector per 120 data blocks; an empty REL still gets one data block.
        int dataBlocks = data.Length == 0 ? 1 : (data.Length + 253) / 254;
        // Each side sector lists up to 120 data blocks. 121 blocks need 2 side sectors, and 6 side
        // sectors cap a file at 720 data blocks.
        int sideSectors = (dataBlocks + 119) / 120;
        if (sideSectors > 6)
            throw new CbmConstraintViolationException(
                $"REL file too large: {dataBlocks} data sectors needs {sideSectors} side sectors " +
                $"but the CBM-DOS limit is 6 (720 data sectors).");
        int needed = dataBlocks + sideSectors;

        int free = CountFreeDataBlocks();
        int dirExt = CbmDirectoryWriter.DirExtensionOverhead(this, DirT, FirstDirS);
        // The check runs before anything is allocated, so a failure leaves the BAM and the
        // directory untouched.
        if (needed + dirExt > free)
            throw new CbmConstraintViolationException(
                $"Not enough space: REL needs {dataBlocks} data + {sideSectors} side = {needed} block(s)" +
                (dirExt > 0 ? $" + {dirExt} for directory extension" : "") +
                $", only {free} free.");

        // The slot is reserved before the blocks are allocated, so a new directory sector comes
        // out of the free count that was checked above.
        var (dirT, dirS, slot) = CbmDirectoryWriter.FindOrAllocateDirSlot(this, DirT, FirstDirS);

        // Allocate data blocks first so we know side-sector references.
        var dataRefs = new List<(int Track, int Sector)>(dataBlocks);
        (int Track, int Sector)? lastData = null;
        for (int i = 0; i < dataBlocks; i++)
        {
            // Passing the previous block keeps the chain on the same track and steps by the file
            // interleave where possible.
            var allocated = AllocateNextDataSector(lastData?.Track, lastData?.Sector);
            dataRefs.Add(allocated);
            lastData = allocated;
        }

        // Side sectors are allocated in order: side[0] is head, side[N-1] is last.
        var sideRefs = new List<(int Track, int Sector)>(sideSectors);
        for (int s = 0; s < sideSectors; s++)
            sideRefs.Add(AllocateNextDataSector()); // no preferred track

        // Write data sectors. Each links to the next one; the last holds 0 and
        // its used byte count + 1.
        for (int i = 0; i < dataBlocks; i++)
        {
            var (t, s) = dataRefs[i];
            var block = new byte[256];
            // Non-final blocks take a full 254-byte slice. Because only the last block is partial,
            // the slice never runs past the data.
            if (i < dataBlocks - 1)
            {
                var (nextT, nextS) = dataRefs[i + 1];
                block[0] = (byte)nextT;
                block[1] = (byte)nextS;
                data.Slice(i * 254, 254).CopyTo(block.AsSpan(2, 254));
            }
            else
            {
                block[0] = 0;
                int remaining = data.Length - i * 254;
                if (data.Length == 0) remaining = 0;
                // This stores the index of the last used byte. For example, 100 bytes in the last
                // block gives 101, and an empty file gives 1.
                block[1] = (byte)(remaining + 1);
                if (remaining > 0) data.Slice(i * 254, remaining).CopyTo(block.AsSpan(2, remaining));
            }
            WriteSector(t, s, block);
        }

        // Build each side sector. Layout:
        //   [0..1]   link to next side sector; the last holds 0 and its end offset
        //   [2]      side index (0..sideSectors-1)
        //   [3]      record length
        //   [4..15]  (T,S) refs of side blocks 0..5
        //   [16..]   up to 120 (T,S) pairs pointing to the data sectors covered
        // Build a flat lookup of side-block refs (one per side sector).
        var sideRefBytes = new byte[12]; // 6 (T,S) pairs
        // Slots beyond sideSectors stay zero, which marks those side blocks as absent.
        for (int i = 0; i < sideSectors; i++)
        {
            sideRefBytes[i * 2] = (byte)sideRefs[i].Track;
            sideRefBytes[i * 2 + 1] = (byte)sideRefs[i].Sector;
        }

        for (int side = 0; side < sideSectors; side++)
        {
            var (st, ss) = sideRefs[side];
            var block = new byte[256];

            int firstDataIdx = side * 120;
            int dataInBlock = Math.Min(120, dataBlocks - firstDataIdx);

            if (side < sideSectors - 1)
            {
                var (nextT, nextS) = sideRefs[side + 1];
                block[0] = (byte)nextT;
                block[1] = (byte)nextS;
            }
            else
            {
                block[0] = 0;
                // For a partial last side sector this is the offset of its final used byte. With 5
                // entries the value is 15 + 10 = 25.
                block[1] = dataInBlock == 120 ? (byte)0xFF : (byte)(15 + 2 * dataInBlock);
            }
            block[2] = (byte)side;
            block[3] = recordLength;
            // Refs of all side blocks, the same in every side sector.
            Array.Copy(sideRefBytes, 0, block, 4, 12);
            // One (T,S) pair per data sector this side-block covers.
            for (int i = 0; i < dataInBlock; i++)
            {
                var (dt, ds) = dataRefs[firstDataIdx + i];
                block[16 + i * 2]     = (byte)dt;
                block[16 + i * 2 + 1] = (byte)ds;
            }
            WriteSector(st, ss, block);
        }

        // Write directory entry: first data block, side-sector head, record length.
        var firstLoc = dataRefs[0];
        var sideHead = sideRefs[0];
        var dir = ReadSector(dirT, dirS);
        int off = slot * 32;
        dir[off + 2]  = 0x84; // closed, REL
        dir[off + 3]  = (byte)firstLoc.Track;
        dir[off + 4]  = (byte)firstLoc.Sector;
        for (int i = 0; i < 16; i++) dir[off + 5 + i] = writtenName[i];
        dir[off + 21] = (byte)sideHead.Track;
        dir[off + 22] = (byte)sideHead.Sector;
        dir[off + 23] = recordLength;
        // The block count is stored little-endian and includes the side sectors.
        dir[off + 30] = (byte)(needed & 0xFF);
        dir[off + 31] = (byte)((needed >> 8) & 0xFF);
        // Runs before the sector is written, so anything it changes in the entry is saved too.
        OnNewDirEntry(dir, off);
        WriteSector(dirT, dirS, dir);

        return new CbmEntry(
            Petscii.ToAsciiTrimmed(writtenName),
            writtenName,
            CbmFileType.REL,
            firstLoc.Track,
            firstLoc.Sector,
            needed,
            false,
            true,
            false,
            sideHead.Track,
            sideHead.Sector,
            recordLength
        );
    }

    // Per-variant BAM lookup. Tracks 1-35 at fixed offset 4; tracks 36-N at the
    // variant's extended-bitmap offset, if it has one.
    private protected override BamPos? LocateBam(int track)
    {
        if (!TryBamEntryOffset(track, out int off)) return null;
        // The free count sits at the start of the 4-byte entry and the bitmap bytes follow it.
        // Both live in the BAM sector at T18/S0.
        return new BamPos(DirT, BamSector, off + 1, DirT, BamSector, off);
    }

    private bool TryBamEntryOffset(int track, out int offset)
    {
        if (track >= 1 && track <= 35)
        {
            offset = BamBitMap + (track - 1) * 4;
            return true;
        }
        // Only variants with an extended bitmap track tracks past 35. Without one, those sectors
        // have no BAM position at all.
        if (track >= 36 && _offsets.ExtBitMap != 0)
        {
            int rel = track - 36;
            if (rel < _offsets.ExtBitMapEntries)
            {
                offset = _offsets.ExtBitMap + rel * 4;
                return true;
            }
        }
        offset = 0;
        return false;
    }

    // Interleave step: past the end of the track, wrap around one sector back.
    private static int NextInterleavedSector(int lastSector, int interleave, int sectors)
    {
        int next = lastSector + interleave;
        if (next < sectors) return next;
        next -= sectors;
        // On a wrap the step falls back one sector. For example, sector 15 plus 10 on a 21-sector
        // track gives 25, then 4, then 3.
        if (next != 0) next--;
        return next;
    }

    protected override (int Track, int Sector) AllocateNextDataSector(int? preferTrack = null, int? lastSector = null)
    {
        // Preferred track first.
        if (preferTrack is int pt && pt >= 1 && pt <= _trackCount && pt != DirT)
        {
            int sectors = SectorsPerTrack[pt];
            // With no previous sector the search starts at 0. It then scans the whole track from
            // the interleaved start and wraps around.
            int lastIlv = lastSector is { } ls ? NextInterleavedSector(ls, FileInterleave, sectors) : 0;
            for (int k = 0; k < sectors; k++)
            {
                int s = (lastIlv + k) % sectors;
                if (IsSectorFree(pt, s))
                {
                    AllocateSector(pt, s);
                    return (pt, s);
                }
            }
        }

        // Then outward from the directory track, nearest tracks first (below before above),
        // then the extended tracks by ascending number.
        for (int probe = 1; probe < 35; probe++)
        {
            foreach (int t in new[] { DirT - probe, DirT + probe })
            {
                if (t < 1 || t > _trackCount) continue;
                int sectors = SectorsPerTrack[t];
                for (int s = 0; s < sectors; s++)
                {
                    if (IsSectorFree(t, s))
                    {
                        AllocateSector(t, s);
                        return (t, s);
                    }
                }
            }
        }
        // Tracks 36 and up are handled only here. The loop above reaches them only after all of
        // tracks 1-35 have been tried.
        for (int t = 36; t <= Math.Min(_trackCount, 42); t++)
        {
            int sectors = SectorsPerTrack[t];
            for (int s = 0; s < sectors; s++)
            {
                if (IsSectorFree(t, s))
                {
                    AllocateSector(t, s);
                    return (t, s);
                }
            }
        }
        throw new CbmConstraintViolationException("No free sectors available.");
    }

    protected override int CountFreeDataBlocks()
    {
        var bam = ReadSector(DirT, BamSector);
        int free = 0;
        for (int t = 1; t <= Math.Min(_trackCount, 35); t++)
        {
            if (t == DirT) continue;
            // The directory track's count is left out, so the total counts only blocks that files
            // can use.
            free += bam[BamBitMap + (t - 1) * 4];
        }
        // The number of extended entries comes from the variant, not from the track count.
        if (_trackCount >= 36 && _offsets.ExtBitMap != 0)
        {
            for (int i = 0; i < _offsets.ExtBitMapEntries; i++)
                free += bam[_offsets.ExtBitMap + i * 4];
        }
        return free;
    }

    protected override (int Track, int Sector, int Slot)? AllocateNewDirSector(int prevTrack, int prevSector)
    {
        int dirSectors = SectorsPerTrack[DirT];
        // Chained directory sectors are spaced 3 apart. After sector 1 comes 4, then 7, and so on.
        int newSec = NextInterleavedSector(prevSector, DirInterleave, dirSectors);
        // Sector 0 is the BAM block, never a chained dir sector. Skip it here, then
        // the loop below finds another free sector if that one was taken too.
        if (newSec == BamSector) newSec = (newSec + 1) % dirSectors;
        for (int attempt = 0; attempt < dirSectors; attempt++)
        {
            int s = (newSec + attempt) % dirSectors;
            if (s != BamSector && IsSectorFree(DirT, s))
            {
                AllocateSector(DirT, s);
                LinkNewDirSector(prevTrack, prevSector, DirT, s);
                return (DirT, s, 0);
            }
        }
        // Null means track 18 is full. The directory cannot spill onto other tracks.
        return null;
    }

    private static int TrackOffset(int track)
    {
        int offset = 0;
        // The offset is built by summing track sizes one by one, which is linear in the track
        // number on every call.
        for (int t = 1; t < track; t++)
            offset += SectorsPerTrack[t] * 256;
        return offset;
    }

    private static int ComputeBlockCount(int trackCount)
    {
        int blocks = 0;
        for (int t = 1; t <= trackCount; t++)
            blocks += SectorsPerTrack[t];
        return blocks;
    }

    // Index 0 unused; tracks 1-42.
    private static readonly int[] SectorsPerTrack =
    {
        0,
        21, 21, 21, 21, 21, 21, 21, 21, 21, 21, 21, 21, 21, 21, 21, 21, 21,
        19, 19, 19, 19, 19, 19, 19,
        18, 18, 18, 18, 18, 18,
        17, 17, 17, 17, 17, 17, 17, 17, 17, 17, 17, 17,
    };
}
