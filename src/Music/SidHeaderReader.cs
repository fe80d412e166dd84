namespace C64UManager.Core.Music;

/// <summary>SID header magic.</summary>
public enum SidMagic
{
    /// <summary>
    /// PSID and RSID headers differ in layout; RSID tunes need a real machine environment.
    /// </summary>
    Psid,
    Rsid,
}

/// <summary>
/// SID chip model a tune targets. <see cref="Any"/> marks tunes that run on both
/// MOS 6581 and MOS 8580 chips.
/// </summary>
public enum SidModel
{
    /// <summary>
    /// Values are bit flags so Any equals Mos6581 | Mos8580, which is 3.
    /// </summary>
    Unknown = 0,
    Mos6581 = 1,
    Mos8580 = 2,
    Any = Mos6581 | Mos8580,
}

/// <summary>
/// Video standard a tune declares: PAL, NTSC or both.
/// </summary>
public enum SidVideoStandard
{
    /// <summary>
    /// PalAndNtsc equals Pal | Ntsc, which is 3, so a bit test on Pal also matches it.
    /// </summary>
    Unknown = 0,
    Pal = 1,
    Ntsc = 2,
    PalAndNtsc = Pal | Ntsc,
}

/// <summary>Flag bits read from the SID `flags` field.</summary>
[Flags]
public enum SidClockFlags
{
    None = 0,
    /// <summary>The tune is a BASIC tune.</summary>
    BasicTune = 1,
    /// <summary>The tune is safe to play on a real C64.</summary>
    PlaysOnRealC64 = 2,
}

/// <summary>Main CPU clock the tune's playback timing assumes.</summary>
public enum SidClock
{
    /// <summary>
    /// Chooses the timing base: PAL and NTSC machines run at different CPU clocks.
    /// </summary>
    Pal,
    Ntsc,
}
