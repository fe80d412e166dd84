using System;

namespace C64UManager.Core.Disk;

/// <summary>
/// Editable D82 (Commodore 8250) writer. Image is 1 066 496 bytes (or +4166 with the
/// trailing error map) — two sides each holding the same 2083-sector layout. Track 39 sector 0
/// is the disk header; the directory chain starts at 39/1. The BAM is distributed over four
/// sectors at 38/0, 38/3, 38/6, 38/9, each covering 50 tracks at five bytes per track.
/// </summary>
public sealed class D82Writer : CbmImageWriterBase
{
    private const int HeaderTrack = D82Image.HeaderTrack;
    private const int HeaderSector = D82Image.HeaderSector;
    private const int FirstDir = D82Image.FirstDirSector;
    private const int BamT = D82Image.BamTrack;
    private static readonly int[] BamSectors = [D82Image.Bam1Sector, D82Image.Bam2Sector, D82Image.Bam3Sector, D82Image.Bam4Sector];
    private const int SectorSize = 0x100;
    private const int Pre = D82Image.BamPreamble; // BAM byte 6 within each 256-byte BAM sector
    private const int BTrack = D82Image.BamBytesPerTrack;
    private const int Range = D82Image.BamRangeSize;
    private readonly bool _hasErrorInfo;

    /// <summary>Opens an in-memory D82 image for editing.</summary>
    public D82Writer(byte[] bytes) : base(bytes) => _hasErrorInfo = D82Image.ProbeSize(bytes.Length);

    /// <summary>Builds a blank, formatted image in memory without touching the filesystem.</summary>
    public static D82Writer CreateBlank(ReadOnlySpan<byte> diskName, ReadOnlySpan<byte> diskId)
    {
        var writer = new D82Writer(new byte[D82Image.DataLength]);
        writer.Format(diskName.ToArray(), diskId.ToArray());
        return writer;
    }

    /// <summary>Total track count across both sides.</summary>
    public override int TrackCount => D82Image.TrackCountValue;

    protected override int SectorsInTrack(int track) => D82Image.SectorsForTrack(track);
    protected override int SectorOffset(int track, int sector) => D82Image.OffsetOf(track, sector);
    protected override string FormatLabel => "D82";
    protected override string FormatName => "8250";
    protected override int DirTrack => HeaderTrack;
    protected override int FirstDirSector => FirstDir;
    protected override (int Track, int Sector) HeaderLocation => (HeaderTrack, HeaderSector);
    protected override int HeaderNameOffset => D82Image.HeaderDiskName;
    protected override int HeaderIdOffset => D82Image.HeaderDiskId;

    public override void Format(byte[] diskName, byte[] diskId)
    {
        byte[] canonName = CbmFormatConstraints.CanonicaliseDiskName(diskName);
        byte[] canonId = CbmFormatConstraints.CanonicaliseDiskId(diskId);

        // Only the data area is cleared; the error tail, when present, is reset separately below.
        Array.Clear(Bytes, 0, D82Image.DataLength);

        if (_hasErrorInfo)
            for (int i = 0; i < D82Image.TotalSectors; i++) Bytes[D82Image.DataLength + i] = 1;

        byte[] header = new byte[SectorSize];
        header[0] = HeaderTrack;
        header[1] = FirstDir;
        // This byte is the same value Open checks as the DOS version byte at offset 2.
        header[2] = 0x43;
        header[4] = BamT;
        header[5] = (byte)BamSectors[0];
        WriteNameIdBlock(header, D82Image.HeaderDiskName, D82Image.HeaderDiskId,
            canonName, canonId, 0x32, 0x43);
        WriteSector(HeaderTrack, HeaderSector, header);

        for (int i = 0; i < 4; i++)
        {
            byte[] block = new byte[SectorSize];
            // The first three BAM sectors link to the next BAM sector, and the last links back to
            // 39/0, so the chain is 38/0 → 38/3 → 38/6 → 38/9 → 39/0.
            if (i < 3)
            {
                block[0] = BamT;
                block[1] = (byte)BamSectors[i + 1];
            }
            else
            {
                block[0] = HeaderTrack;
                block[1] = 0;
            }
            block[2] = 0x43;
            block[3] = 0xFF;
            int start = (i * Range) + 1;
            // The last range is capped at 154, so sector 9 covers tracks 151..154. Byte 5 holds
            // one past the last track, e.g. 51 for the first range.
            int end = Math.Min((i + 1) * Range, D82Image.TrackCountValue);
            block[4] = (byte)start;
            block[5] = (byte)(end + 1);
            for (int trk = start; trk <= end; trk++)
            {
                (int _, int trackIndex) = D82Image.BamLocation(trk);
                int offset = Pre + (trackIndex * BTrack);
                // Every track starts fully free, including 38 and 39; those two are marked used by
                // the allocation loops at the end.
                WriteFreeBamEntry(block, offset, D82Image.SectorsForTrack(trk), 4,
                    true);
            }
            WriteSector(BamT, BamSectors[i], block);
        }

        byte[] dirSec = new byte[SectorSize];
        dirSec[0] = 0;
        // Track 0 with 0xFF ends the directory chain after this single empty sector.
        dirSec[1] = 0xFF;
        WriteSector(HeaderTrack, FirstDir, dirSec);

        // All of tracks 38 and 39 are reserved, not only the BAM and header sectors. This keeps
        // the BAM in line with the skipped tracks in CountFreeDataBlocks.
        for (int i = 0; i < D82Image.SectorsForTrack(BamT); i++) AllocateSector(BamT, i);
        for (int i = 0; i < D82Image.SectorsForTrack(HeaderTrack); i++) AllocateSector(HeaderTrack, i);
    }

    private protected override BamPos? LocateBam(int track)
    {
        var (sec, trackIndex) = D82Image.BamLocation(track);
        int bamOffset = Pre + (trackIndex * BTrack);
        // The bitmap starts one byte after the free count, which sits at bamOffset. Both live in the
        // same BAM sector.
        return new BamPos(BamT, sec, bamOffset + 1, BamT, sec, bamOffset);
    }

    protected override (int Track, int Sector) AllocateNextDataSector(
        int? preferTrack = null, int? lastSector = null)
    {
        // The search moves outward from the directory track one step at a time, trying below
        // before above, so new data lands close to track 39. It throws only once every data track
        // is full.
        for (int d = 1; d < D82Image.TrackCountValue; d++)
        {
            int[] candidates = { HeaderTrack - d, HeaderTrack + d };
            foreach (int t in candidates)
                if (t is >= 1 and <= D82Image.TrackCountValue && t != BamT && t != HeaderTrack)
                    for (int s = 0; s < D82Image.SectorsForTrack(t); s++)
                        if (IsSectorFree(t, s)) { AllocateSector(t, s); return (t, s); }
        }
        throw new CbmConstraintViolationException("No free sectors available.");
    }

    protected override int CountFreeDataBlocks()
    {
        int free = 0;
        for (int trk = 1; trk <= D82Image.TrackCountValue; trk++)
        {
            // Reserved tracks are left out, as allocation never uses them; D82Image counts track 38.
            if (trk == BamT || trk == HeaderTrack) continue;
            (int sec, int trackIndex) = D82Image.BamLocation(trk);
            byte[] rec = ReadSector(BamT, sec);
            int offset = Pre + (trackIndex * BTrack);
            free += rec[offset];
        }
        return free;
    }

    protected override (int Track, int Sector, int Slot)? AllocateNewDirSector(
        int prevTrack, int prevSector) =>
        AllocateDirSectorByFreshScan(prevTrack, prevSector);
}
