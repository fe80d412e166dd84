#nullable enable
namespace C64UManager.Core.Launch;

/// <summary>The catalogue of suggested emulators. Adding a profile from one of these never
/// launches or validates anything — it only seeds the user's own <see cref="EmulatorProfile"/>.
/// <c>{file}</c> is used at least once per profile per this feature's rules.</summary>
public static class EmulatorPresets
{
    /// <summary>
    /// A null or blank id matches no preset, because every catalogue Id is non-empty.
    /// </summary>
    public static EmulatorPreset? FindById(string? id) =>
        All.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Back-fills missing per-kind templates on a saved profile from its preset. One-way:
    /// a slot is only filled when it is blank on the profile and set on the preset, so a user's
    /// existing templates are always preserved. Returns whether anything was added, so callers
    /// persist it only when needed.</summary>
    public static bool BackfillHiddenTemplates(EmulatorProfile profile)
    {
        // Profiles added from scratch or whose preset has been removed are left untouched.
        var preset = FindById(profile.PresetId);
        if (preset is null) return false;
        bool changed = false;
        // Each slot is evaluated independently, so changed ends up true if any single slot was
        // filled.
        profile.DiskArguments = FillIfBlank(profile.DiskArguments, preset.DiskArguments, ref changed);
        profile.PrgArguments = FillIfBlank(profile.PrgArguments, preset.PrgArguments, ref changed);
        profile.CrtArguments = FillIfBlank(profile.CrtArguments, preset.CrtArguments, ref changed);
        profile.TapeArguments = FillIfBlank(profile.TapeArguments, preset.TapeArguments, ref changed);
        profile.SidArguments = FillIfBlank(profile.SidArguments, preset.SidArguments, ref changed);
        profile.InImageArguments = FillIfBlank(profile.InImageArguments, preset.InImageArguments, ref changed);
        profile.AttachDiskArguments = FillIfBlank(profile.AttachDiskArguments, preset.AttachDiskArguments, ref changed);
        profile.AttachTapeArguments = FillIfBlank(profile.AttachTapeArguments, preset.AttachTapeArguments, ref changed);
        return changed;
    }

    /// <summary>VICE autostarts disk images, PRGs and tapes with <c>-autostart {file}</c>;
    /// cartridges use <c>-cartcrt</c>. <c>InImageArguments</c> uses VICE's
    /// <c>-autostart IMAGE:FILE</c> form.</summary>
    public static readonly EmulatorPreset ViceX64Sc = new(
        "vice-x64sc", "VICE (x64sc)", "x64sc.exe", "-autostart {file}",
        CrtArguments: "-cartcrt {file}", InImageArguments: "-autostart {image}:{entry}",
        AttachDiskArguments: "-8 {file}", AttachTapeArguments: "-1 {file}");

    /// <summary>VSID plays SID files; no per-kind overrides.</summary>
    public static readonly EmulatorPreset ViceVsid = new(
        "vice-vsid", "VICE VSID", "vsid.exe", "{file}");

    public static readonly EmulatorPreset Denise = new(
        "denise", "Denise", "Denise.exe", "{file}",
        PrgArguments: "-autostart-prg 2 {file}", // PRG raw-load path
        InImageArguments: "{image}:{entry}",
        AttachDiskArguments: "-attach8 {file}", AttachTapeArguments: "-attach1 {file}");

    public static readonly EmulatorPreset ViceX128 = new(
        "vice-x128", "VICE (x128)", "x128.exe", "-autostart {file}",
        CrtArguments: "-cartcrt {file}", InImageArguments: "-autostart {image}:{entry}",
        AttachDiskArguments: "-8 {file}", AttachTapeArguments: "-1 {file}");

    public static readonly EmulatorPreset Hoxs64 = new(
        "hoxs64", "Hoxs64", "hoxs64.exe", "-autoload {file}",
        InImageArguments: "-autoload {image} :{entry}",
        AttachDiskArguments: "-mountdisk {file}");

    public static readonly EmulatorPreset Ccs64 = new(
        "ccs64", "CCS64", "CCS64.exe", "{file} -autorun", // C64 disk/tape/memory snapshot
        AttachDiskArguments: "{file} -manualrun");        // mounts into the running C64

    public static readonly EmulatorPreset RetroArchVice = new(
        "retroarch-vice", "RetroArch (VICE)", "retroarch.exe", "-L cores\\vice_x64sc_libretro.dll {file}");

    /// <summary>All bundled suggestions.</summary>
    public static readonly IReadOnlyList<EmulatorPreset> All =
        new[] { ViceX64Sc, ViceVsid, Denise, ViceX128, Hoxs64, Ccs64, RetroArchVice };

    /// <summary>Returns <paramref name="fromPreset"/> and sets <paramref name="changed"/> when
    /// <paramref name="current"/> is blank and the preset has a value; otherwise keeps
    /// <paramref name="current"/>.</summary>
    internal static string? FillIfBlank(string? current, string? fromPreset, ref bool changed)
    {
        // Whitespace counts as blank on both sides, so a user's blank override is replaced, but a
        // preset's blank value never overwrites anything.
        if (!string.IsNullOrWhiteSpace(current) || string.IsNullOrWhiteSpace(fromPreset))
            return current;
        changed = true;
        return fromPreset;
    }
}
