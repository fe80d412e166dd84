/*
 * Formats and edits double-sided 1571 images in place, reusing D71Image's geometry, offsets and
 * sector sizes to fill in the layout hooks of CbmImageWriterBase. The BAM is split between two
 * sectors. T18/S0 holds the header, the side-1 counts and bitmaps, and the side-2 free counts,
 * while T53/S0 holds only the side-2 bitmaps. LocateBam tells the base class which bytes to update
 * for a given track. AllocateNextDataSector fills side 1 outward from the directory track before
 * touching side 2, and the directory only grows on track 18.
 */
using System;

namespace C64UManager.Core.Disk;

public sealed class D71Writer : CbmImageWriterBase
{
    // 1571 geometry: same directory/header layout as 1541 at track 18, plus a
    // second BAM sector at track 53 that owns tracks 36-70.
    private const int Bam1S = 0;
    private const int Bam2T = 53;
    private const int Bam2S = 0;
    private const int FirstDir = 1;
    private const int Bam1Bitmap = 0x04;
    private const int Bam1Side2Counts = 221;
    private const byte DoubleSidedFlag = 0x80;

    private readonly bool _hasErrorInfo;

    private const int FileInterleave = 6;

    /// <summary>
    /// Only checks the length through D71Image.ProbeSize, which throws for unknown sizes, and
    /// records whether an error map follows the data. The contents are not parsed here.
    /// </summary>
    public D71Writer(byte[] bytes) : base(bytes)
    {
        _hasErrorInfo = D71Image.ProbeSize(bytes.Length);
    }

    public static D71Writer CreateBlank(ReadOnlySpan<byte> diskName, ReadOnlySpan<byte> diskId)
    {
        // Exactly DataLength bytes, so a blank image never has an error map.
        var bytes = new byte[D71Image.DataLength];
        var img = new D71Writer(bytes);
        img.Format(diskName.ToArray(), diskId.ToArray());
        return img;
    }

    public override int TrackCount => D71Image.TrackCountValue;
    protected override int SectorsInTrack(int track) => D71Image.SectorsForTrack(track);
    protected override int SectorOffset(int track, int sector) => D71Image.OffsetOf(track, sector);
    protected override string FormatLabel => "D71";
    protected override string FormatName => "1571";
    protected override int DirTrack => D71Image.DirTrack;
    protected override int FirstDirSector => FirstDir;
    protected override (int Track, int Sector) HeaderLocation => (DirTrack, Bam1S);
    protected override int HeaderNameOffset => D71Image.BamNameOffset;
    protected override int HeaderIdOffset => D71Image.BamIdOffset;

    public override void Format(byte[] diskName, byte[] diskId)
    {
        var name = CbmFormatConstraints.CanonicaliseDiskName(diskName);
        var id = CbmFormatConstraints.CanonicaliseDiskId(diskId);

        Array.Clear(Bytes, 0, D71Image.DataLength);
        // Every sector's error byte is set to 0x01, the value used for OK.
        if (_hasErrorInfo)
            for (int i = 0; i < D71Image.TotalSectors; i++) Bytes[D71Image.DataLength + i] = 0x01;

        // Dir header at T18/S0.
        var dir1 = new byte[256];
        dir1[0] = (byte)DirTrack;
        dir1[1] = FirstDir;
        dir1[2] = 0x41;
        // D71Image.Open requires a nonzero byte 3; a zero here would make the image be rejected as
        // single-sided.
        dir1[3] = DoubleSidedFlag;
        // Tracks 1-35 free-counts + bitmaps, all free.
        for (int t = 1; t <= 35; t++)
            WriteFreeBamEntry(dir1, Bam1Bitmap + (t - 1) * 4, D71Image.SectorsForTrack(t), 0x03, true);
        WriteNameIdBlock(dir1, D71Image.BamNameOffset, D71Image.BamIdOffset, name, id, 0x32, 0x41);
        // Free counts for tracks 36-70 live in the first BAM sector.
        for (int t = 36; t <= 70; t++)
            dir1[Bam1Side2Counts + (t - 36)] = (byte)D71Image.SectorsForTrack(t);
        // Written only after the side-2 counts at 221-255 are filled in, so every count, including
        // track 53's, starts at its full sector count.
        WriteSector(DirTrack, Bam1S, dir1);

        // Second BAM at T53/S0: bitmaps for tracks 36-70.
        var bam2 = new byte[256];
        // Each track gets three bitmap bytes with no count byte. The 24 bits cover the 21 sectors
        // of the largest zone, and the matching counts are the bytes from 221 onward in T18/S0.
        for (int t = 36; t <= 70; t++)
            WriteFreeBamEntry(bam2, (t - 36) * 3, D71Image.SectorsForTrack(t), 0x03, false);
        WriteSector(Bam2T, Bam2S, bam2);

        var empty = new byte[256];
        empty[0] = 0x00;
        empty[1] = 0xFF;
        WriteSector(DirTrack, FirstDir, empty);

        // These marks go into the BAM sectors written above, so they must come after those writes.
        // Allocating T53/S0 also lowers track 53's count at byte 221 + 17 = 238.
        AllocateSector(DirTrack, Bam1S);
        AllocateSector(DirTrack, FirstDir);
        AllocateSector(Bam2T, Bam2S);
    }

    private protected override BamPos? LocateBam(int track)
    {
        // For tracks 1-35, the count and the bitmap sit together in T18/S0: the count at the start
        // of the entry and the bitmap one byte later. For track 40 the side-2 branch gives the
        // bitmap at T53/S0 offset 12 and the count at T18/S0 offset 225.
        if (track <= 35)
        {
            int off = Bam1Bitmap + (track - 1) * 4;
            return new BamPos(DirTrack, Bam1S, off + 1, DirTrack, Bam1S, off);
        }
        // Tracks 36-70: bitmap at T53/S0, free count in the first BAM sector.
        return new BamPos(Bam2T, Bam2S, (track - 36) * 3, DirTrack, Bam1S, Bam1Side2Counts + (track - 36));
    }

    protected override (int Track, int Sector) AllocateNextDataSector(int? preferTrack = null, int? lastSector = null)
    {
        // Preferred track first, then outward from the directory track on side 1,
        // then outward from T53 on side 2.
        if (preferTrack is int pt && pt >= 1 && pt <= 70 && pt != DirTrack && pt != Bam2T)
        {
            int sectors = D71Image.SectorsForTrack(pt);
            // Steps by 6 and wraps modulo the track size. After sector 18 on a 21-sector track the
            // scan starts at 24 % 21 = 3 and moves forward to the first free sector.
            int lastIlv = lastSector is { } ls ? (ls + FileInterleave) % sectors : 0;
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
        // Probes tracks 17, 19, 16, 20 and so on. At probe 17 the scan reaches tracks 1 and 35,
        // and the range check skips everything past side 1.
        for (int probe = 1; probe < 35; probe++)
        {
            foreach (int t in new[] { DirTrack - probe, DirTrack + probe })
            {
                if (t < 1 || t > 35) continue;
                int sectors = D71Image.SectorsForTrack(t);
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
        // Uses the same outward search around track 53, where probe 17 reaches tracks 36 and 70.
        // Side 2 is used only once side 1 is full, and neither track 18 nor track 53 is ever
        // probed.
        for (int probe = 1; probe < 35; probe++)
        {
            foreach (int t in new[] { Bam2T - probe, Bam2T + probe })
            {
                if (t < 36 || t > 70) continue;
                int sectors = D71Image.SectorsForTrack(t);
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
        throw new CbmConstraintViolationException("No free sectors available.");
    }

    /// <summary>
    /// Reads only the stored counts in T18/S0, the same bytes D71Image.ComputeBlocksFree sums, and
    /// leaves out tracks 18 and 53.
    /// </summary>
    protected override int CountFreeDataBlocks()
    {
        var bam1 = ReadSector(DirTrack, Bam1S);
        int free = 0;
        for (int t = 1; t <= 35; t++)
        {
            if (t == DirTrack) continue;
            free += bam1[Bam1Bitmap + (t - 1) * 4];
        }
        for (int t = 36; t <= 70; t++)
        {
            if (t == Bam2T) continue;
            free += bam1[Bam1Side2Counts + (t - 36)];
        }
        return free;
    }

    protected override (int Track, int Sector, int Slot)? AllocateNewDirSector(int prevTrack, int prevSector)
    {
        int maxDirSector = D71Image.SectorsForTrack(DirTrack);
        // Starts at sector 2 because sector 0 is the BAM and sector 1 is the first directory
        // sector. Takes the lowest free sector with no interleave and returns null once sectors
        // 2-18 are all used. Entries in the new sector start at slot 0.
        for (int s = 2; s < maxDirSector; s++)
        {
            if (IsSectorFree(DirTrack, s))
            {
                AllocateSector(DirTrack, s);
                LinkNewDirSector(prevTrack, prevSector, DirTrack, s);
                return (DirTrack, s, 0);
            }
        }
        return null;
    }
}
