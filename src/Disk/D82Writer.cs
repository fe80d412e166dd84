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
    private const int headerTrack = 39;
    private const int headerSector = 0;
    private const int firstDir = 1;
    private const int bamT = 38;
    private static readonly int[] bamSectors = [0, 3, 6, 9];
    private const int header = 0x100;
    private const int pre = 6; // BAM byte 6 within each 256-byte BAM sector
    private const int bTrack = 5;
    private const int range = 50;
    private readonly bool _hasErrorInfo;

    /// <summary>Opens an in-memory D82 image for editing.</summary>
    public D82Writer(byte[] bytes) : base(bytes) => _hasErrorInfo = D82Image.ProbeSize(bytes.Length);

    /// <summary>Builds a blank, formatted image in memory without touching the filesystem.</summary>
    public static D82Writer CreateBlank(ReadOnlySpan<byte> diskName, ReadOnlySpan<byte> diskId)
    {
        var Writer = new D82Writer(new byte[D82Image.DataLength]);
        Writer.Format(diskName.ToArray(), diskId.ToArray());
        return Writer;
    }

    /// <summary>Total track count across both sides.</summary>
    public override int TrackCount => 154;

    protected override int SectorsInTrack(int track) => D82Image.SectorsForTrack(track);
    protected override int SectorOffset(int track, int sector) => D82Image.OffsetOf(track, sector);
    protected override string FormatLabel => "D82";
    protected override string FormatName => "8250";
    protected override int DirTrack => headerTrack;
    protected override int FirstDirSector => firstDir;
    protected override (int Track, int Sector) HeaderLocation => (headerTrack, headerSector);
    protected override int HeaderNameOffset => D82Image.HeaderDiskName;
    protected override int HeaderIdOffset => D82Image.HeaderDiskId;

    public override void Format(byte[] diskName, byte[] diskId)
    {
        byte[] Name = CbmFormatConstraints.CanonicaliseDiskName(diskName);
        byte[] Id = CbmFormatConstraints.CanonicaliseDiskId(diskId);

        // Only the data area is cleared; the error tail, when present, is reset separately below.
        Array.Clear(Bytes, 0, D82Image.DataLength);

        if (_hasErrorInfo)
            for (int I = 0; I < D82Image.TotalSectors; I++) Bytes[D82Image.DataLength + I] = 1;

        byte[] HeaderSector = new byte[header];
        HeaderSector[0] = headerTrack;
        HeaderSector[1] = firstDir;
        // This byte is the same value Open checks as the DOS version byte at offset 2.
        HeaderSector[2] = 0x43;
        HeaderSector[4] = bamT;
        HeaderSector[5] = (byte)bamSectors[0];
        WriteNameIdBlock(HeaderSector, D82Image.HeaderDiskName, D82Image.HeaderDiskId,
            Name, Id, range, 0x43);
        WriteSector(headerTrack, headerSector, HeaderSector);

        for (int I = 0; I < 4; I++)
        {
            byte[] Block = new byte[header];
            // The first three BAM sectors link to the next BAM sector, and the last links back to
            // 39/0, so the chain is 38/0 → 38/3 → 38/6 → 38/9 → 39/0.
            if (I < 3)
            {
                Block[0] = bamT;
                Block[1] = (byte)bamSectors[I + 1];
            }
            else
            {
                Block[0] = headerTrack;
                Block[1] = 0;
            }
            Block[2] = 0x43;
            Block[3] = 0xFF;
            int Start = (I * range) + 1;
            // The last range is capped at 154, so sector 9 covers tracks 151..154. Byte 5 holds
            // one past the last track, e.g. 51 for the first range.
            int End = Math.Min((I + 1) * range, D82Image.TrackCountValue);
            Block[4] = (byte)Start;
            Block[5] = (byte)(End + 1);
            for (int Trk = Start; Trk <= End; Trk++)
            {
                (int _, int TrackByte) = D82Image.BamLocation(Trk);
                int Offset = pre + (TrackByte * bTrack);
                // Every track starts fully free, including 38 and 39; those two are marked used by
                // the allocation loops at the end.
                WriteFreeBamEntry(Block, Offset, D82Image.SectorsForTrack(Trk), 4,
                    true);
            }
            WriteSector(bamT, bamSectors[I], Block);
        }

        byte[] DirSec = new byte[header];
        DirSec[0] = 0;
        // Track 0 with 0xFF ends the directory chain after this single empty sector.
        DirSec[1] = 0xFF;
        WriteSector(headerTrack, firstDir, DirSec);

        // All of tracks 38 and 39 are reserved, not only the BAM and header sectors. This keeps
        // the BAM in line with the skipped tracks in CountFreeDataBlocks.
        for (int I = 0; I < D82Image.SectorsForTrack(bamT); I++) AllocateSector(bamT, I);
        for (int I = 0; I < D82Image.SectorsForTrack(headerTrack); I++) AllocateSector(headerTrack, I);
    }

    private protected override BamPos? LocateBam(int track)
    {
        var (Sec, TrackByte) = D82Image.BamLocation(track);
        int Base = pre + (TrackByte * bTrack);
        // The bitmap starts one byte after the free count, which sits at Base. Both live in the
        // same BAM sector.
        return new BamPos(bamT, Sec, Base + 1, bamT, Sec, Base);
    }

    protected override (int Track, int Sector) AllocateNextDataSector(
        int? preferTrack = null, int? lastSector = null)
    {
        // The search moves outward from the directory track one step at a time, trying below
        // before above, so new data lands close to track 39. It throws only once every data track
        // is full.
        for (int D = 1; D < D82Image.TrackCountValue; D++)
        {
            int[] Candidates = { headerTrack - D, headerTrack + D };
            foreach (int T in Candidates)
                if (T is >= 1 and <= D82Image.TrackCountValue && T != bamT && T != headerTrack)
                    for (int S = 0; S < D82Image.SectorsForTrack(T); S++)
                        if (IsSectorFree(T, S)) { AllocateSector(T, S); return (T, S); }
        }
        throw new CbmConstraintViolationException("No free sectors available.");
    }

    protected override int CountFreeDataBlocks()
    {
        int Free = 0;
        for (int Trk = 1; Trk <= D82Image.TrackCountValue; Trk++)
        {
            // Reserved tracks are left out, as allocation never uses them; D82Image counts track 38.
            if (Trk == bamT || Trk == headerTrack) continue;
            (int Sec, int TrackByte) = D82Image.BamLocation(Trk);
            byte[] Rec = ReadSector(bamT, Sec);
            int Byte = pre + (TrackByte * bTrack);
            Free += Rec[Byte];
        }
        return Free;
    }

    protected override (int Track, int Sector, int Slot)? AllocateNewDirSector(
        int prevTrack, int prevSector) =>
        AllocateDirSectorByFreshScan(prevTrack, prevSector);
}
