namespace C64UManager.Core.Disk;

/// <summary>
/// Mutable writer for Commodore 8050 (D80) disk images. 77 tracks. BAM is
/// spread across T38 S0 (covers tracks 1–50) and T38 S3 (covers 51–77).
/// Native DOS — each sector's first two bytes are link track/sector; there
/// are no GEOS sector links to translate.
/// </summary>
public sealed class D80Writer : CbmImageWriterBase
{
    private const int HeaderTrack   = D80Image.HeaderTrack;
    private const int HeaderSector  = D80Image.HeaderSector;
    private const int FirstDir      = D80Image.FirstDirSector;
    private const int Bam1T         = D80Image.Bam1Track;       // 38
    private const int Bam1S         = D80Image.Bam1Sector;      // 0
    private const int Bam2T         = D80Image.Bam2Track;       // 38
    private const int Bam2S         = D80Image.Bam2Sector;      // 3
    private const int Pre           = D80Image.BamPreamble;
    private const int BTrack        = D80Image.BamBytesPerTrack;
    private const int Bam1Lo        = D80Image.Bam1FirstTrack;  // 1
    private const int Bam1Hi        = D80Image.Bam1LastTrack;   // 50
    private const int Bam2Lo        = D80Image.Bam2FirstTrack;  // 51
    private const int Bam2Hi        = D80Image.Bam2LastTrack;   // 77

    private readonly bool _hasErrorInfo;

    public D80Writer(byte[] bytes) : base(bytes)
    {
        // Also validates the buffer length, so the writer can only wrap a buffer of one of the two
        // known sizes.
        _hasErrorInfo = D80Image.ProbeSize(bytes.Length);
    }

    public static D80Writer CreateBlank(
        ReadOnlySpan<byte> diskName, ReadOnlySpan<byte> diskId)
    {
        // CreateBlank always produces the variant without an error map.
        var writer = new D80Writer(new byte[D80Image.DataLength]);
        writer.Format(diskName.ToArray(), diskId.ToArray());
        return writer;
    }

    public override int TrackCount => Bam2Hi;

    protected override int SectorsInTrack(int track)             => D80Image.SectorsForTrack(track);
    protected override int SectorOffset(int track, int sector)   => D80Image.OffsetOf(track, sector);

    protected override string FormatLabel  => "D80";
    protected override string FormatName   => "8050";
    protected override int    DirTrack     => HeaderTrack;
    protected override int    FirstDirSector => FirstDir;
    protected override (int Track, int Sector) HeaderLocation => (HeaderTrack, HeaderSector);
    protected override int HeaderNameOffset => D80Image.HeaderDiskName;
    protected override int HeaderIdOffset   => D80Image.HeaderDiskId;

    // -----------------------------------------------------------------
    // Format + BAM
    // -----------------------------------------------------------------

    public override void Format(byte[] diskName, byte[] diskId)
    {
        var canonName = CbmFormatConstraints.CanonicaliseDiskName(diskName);
        var canonId   = CbmFormatConstraints.CanonicaliseDiskId(diskId);

        // Clears only the sector data; the error map, if any, is rewritten just below.
        Array.Clear(Bytes, 0, D80Image.DataLength);

        // Images with an error map get every sector marked OK (code 1).
        if (_hasErrorInfo)
        {
            for (int i = 0; i < D80Image.TotalSectors; i++)
                Bytes[D80Image.DataLength + i] = 1;
        }

        // Header (T39 S0) — DOS version byte 'C' (0x43) rather than GEOS 'D'
        var header = new byte[256];
        // Header links to the first directory sector, T39 S1.
        header[0] = HeaderTrack; header[1] = FirstDir;
        header[2] = 0x43;                                    // 'C' CBM-DOS version for D80
        header[3] = 0;
        header[4] = Bam1T; header[5] = Bam1S;                // BAM1 link
        WriteNameIdBlock(header,
            nameOff: D80Image.HeaderDiskName, idOff: D80Image.HeaderDiskId,
            name: canonName, id: canonId,
            dosType: 0x32, dosVersion: 0x43);
        WriteSector(HeaderTrack, HeaderSector, header);

        // BAM1 (T38 S0) — covers tracks 1..50.
        // [0..5]   header (link T38 S3, 'C', 0xFF, first track 1, last track + 1 = 51)
        // [6..255] 50 tracks × 5 bytes each
        var bam1 = new byte[256];
        // BAM1 links to BAM2, and BAM2 links back to the header, so the chain runs header → BAM1 →
        // BAM2 → header.
        bam1[0] = Bam2T; bam1[1] = Bam2S;                    // BAM2 link
        bam1[2] = 0x43;                                      // 'C'
        bam1[3] = 0xFF;
        bam1[4] = Bam1Lo;                                    // first track covered
        // The range byte is exclusive: 51 means tracks up to 50.
        bam1[5] = Bam2Lo;                                    // last track covered + 1 = 51
        for (int t = Bam1Lo; t <= Bam1Hi; t++)
        {
            WriteFreeBamEntry(bam1, Pre + (t - Bam1Lo) * BTrack, D80Image.SectorsForTrack(t));
        }
        WriteSector(Bam1T, Bam1S, bam1);

        // BAM2 (T38 S3) — covers tracks 51..77.
        var bam2 = new byte[256];
        bam2[0] = HeaderTrack; bam2[1] = 0x00;               // link to header (T39 S0)
        bam2[2] = 0x43; bam2[3] = 0xFF;
        bam2[4] = Bam2Lo;                                    // first track covered
        bam2[5] = Bam2Hi + 1;                                // last track covered + 1 = 78
        for (int t = Bam2Lo; t <= Bam2Hi; t++)
        {
            WriteFreeBamEntry(bam2, Pre + (t - Bam2Lo) * BTrack, D80Image.SectorsForTrack(t));
        }
        WriteSector(Bam2T, Bam2S, bam2);

        // Directory starts at T39 S1. T39 S0 is the header.
        var firstDir = new byte[256];
        // Track 0 ends the directory chain; 0xFF in the sector byte marks the whole sector as
        // used.
        firstDir[0] = 0x00; firstDir[1] = 0xFF;
        WriteSector(HeaderTrack, FirstDir, firstDir);

        // Mark system sectors in BAM as allocated:
        // all of T38 (BAM) and all of T39 (header + directory).
        for (int s = 0; s < D80Image.SectorsForTrack(Bam1T); s++)
            AllocateSector(Bam1T, s);
        for (int s = 0; s < D80Image.SectorsForTrack(HeaderTrack); s++)
            AllocateSector(HeaderTrack, s);
    }

    /// <summary>
    /// Locate the BAM sector for a given track. Tracks 1..50
    /// are in BAM1 (T38 S0); tracks 51..77 in BAM2 (T38 S3).
    /// </summary>
    private static (int BamTrack, int BamSector) BamSectorForTrack(int track)
        => track <= Bam1Hi ? (Bam1T, Bam1S) : (Bam2T, Bam2S);

    private protected override BamPos? LocateBam(int track)
    {
        var (bamTrack, bamSector) = BamSectorForTrack(track);
        int lowTrackOfSlot = track <= Bam1Hi ? Bam1Lo : Bam2Lo;
        // Entries are 5 bytes after the 6-byte preamble; e.g. track 51 maps to offset 6 of BAM2,
        // track 77 to 6 + 26×5 = 136.
        int trackOffset    = Pre + (track - lowTrackOfSlot) * BTrack;
        // Freecount byte for a 5-byte BAM entry lives at the entry's first byte;
        // D80 has no error-info column inside the BAM entry itself (errors live
        // in the separate 2083-byte blob appended after the 533 248-byte data).
        return new BamPos(bamTrack, bamSector, trackOffset + 1, bamTrack, bamSector, trackOffset);
    }

    protected override (int Track, int Sector) AllocateNextDataSector(
        int? preferTrack = null, int? lastSector = null)
    {
        // Native DOS, no interleave/advisor — circular search outward from the
        // header track (T39), skipping the BAM track (T38) and the dir track.
        for (int delta = 1; delta < Bam2Hi; delta++)
        {
            // Tries the track below the header before the one above at each distance, so tracks 38
            // and 39 are skipped and 40 comes after 37 in the order.
            foreach (var t in new[] { HeaderTrack - delta, HeaderTrack + delta })
            {
                // delta runs to 76, so below-track candidates go out of range early and are
                // skipped here while upper tracks are still reached.
                if (t < 1 || t > Bam2Hi) continue;
                if (t == Bam1T || t == HeaderTrack) continue;
                int n = D80Image.SectorsForTrack(t);
                for (int s = 0; s < n; s++)
                {
                    if (IsSectorFree(t, s))
                    {
                        AllocateSector(t, s);
                        return (t, s);
                    }
                }
            }
        }
        // Reached only when every data track has no free sector in the BAM.
        throw new CbmConstraintViolationException("No free sectors available.");
    }

    protected override int CountFreeDataBlocks()
    {
        // BAM1 (T38 S0) covers tracks 1..50; BAM2 (T38 S3) covers 51..77.
        // Unlike D80Image.ComputeBlocksFree this leaves out track 38, which the writer never uses.
        var bam1 = ReadSector(Bam1T, Bam1S);
        var bam2 = ReadSector(Bam2T, Bam2S);
        int total = 0;
        for (int t = Bam1Lo; t <= Bam1Hi; t++)
        {
            if (t == Bam1T || t == HeaderTrack) continue;
            total += bam1[Pre + (t - Bam1Lo) * BTrack];
        }
        for (int t = Bam2Lo; t <= Bam2Hi; t++)
            total += bam2[Pre + (t - Bam2Lo) * BTrack];
        return total;
    }

    protected override (int Track, int Sector, int Slot)? AllocateNewDirSector(
        int prevTrack, int prevSector)
        // D80 native DOS: directory lives entirely on T39.
        => AllocateDirSectorByFreshScan(prevTrack, prevSector);
}
