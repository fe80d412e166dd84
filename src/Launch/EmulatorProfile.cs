#nullable enable
namespace C64UManager.Core.Launch;

/// <summary>A user-configured external emulator: just an executable path plus free-form arguments.
/// Knows nothing about VICE/RetroArch/etc. — all of that is argument templates.</summary>
public sealed class EmulatorProfile
{
    /// <summary>Stable identity that doesn't change when the user renames the profile.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Used in every launch error message and as the preset's ToString text in lists.
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>Absolute path to the emulator executable.</summary>
    public string ExePath { get; set; } = "";

    /// <summary>Argument template with <c>{file}</c>/<c>{dir}</c>/<c>{image}</c>/<c>{entry}</c>
    /// tokens. Shown and edited in Settings as one flat text box.</summary>
    public string Arguments { get; set; } = "{file}";

    /// <summary>The <see cref="EmulatorPreset.Id"/> this profile was created from, or
    /// <see cref="string.Empty"/> if the user added it from scratch. Used to offer a safe
    /// reset-to-prefilled.</summary>
    public string PresetId { get; set; } = "";

    /// <summary>Per-kind argument-template overrides. When set and non-blank, these take
    /// precedence over the <see cref="Arguments"/> template for the matching
    /// <see cref="EmulatorLaunchKind"/>; when null/blank the per-kind template falls back to
    /// <see cref="Arguments"/>.</summary>
    public string? DiskArguments { get; set; }
    public string? PrgArguments { get; set; }
    public string? CrtArguments { get; set; }
    public string? TapeArguments { get; set; }
    public string? SidArguments { get; set; }

    /// <summary>Launch-in-image template (<c>{image}</c>/<c>{entry}</c>) for browser-row
    /// "Open in Emulator".</summary>
    public string? InImageArguments { get; set; }
    /// <summary>
    /// Whitespace-only counts as unset, the same rule the per-kind templates use.
    /// </summary>
    public bool SupportsInImageLaunch => !string.IsNullOrWhiteSpace(InImageArguments);

    /// <summary>Attach-only templates for an already-running emulator.</summary>
    public string? AttachDiskArguments { get; set; }
    public string? AttachTapeArguments { get; set; }

    /// <summary>The already-resident attach template for this kind, or null when the profile has
    /// none. Only Disk and Tape have defined attach behaviour in these emulators.</summary>
    public string? GetAttachTemplateFor(EmulatorLaunchKind kind) => kind switch
    {
        EmulatorLaunchKind.Disk => AttachDiskArguments,
        EmulatorLaunchKind.Tape => AttachTapeArguments,
        _ => null,
    } is { } v && !string.IsNullOrWhiteSpace(v) ? v : null;

    /// <summary>
    /// True only when the attach template for this kind is present and non-blank.
    /// </summary>
    public bool SupportsAttachOnly(EmulatorLaunchKind kind) => GetAttachTemplateFor(kind) is not null;

    /// <summary>Whether to copy the file to a temp file before launching the emulator, rather
    /// than handing the emulator the original path. Off by default.</summary>
    public bool CopyToTempFirst { get; set; }

    /// <summary>The template to substitute for this launch kind: the matching per-kind override
    /// when it's set (non-null and non-blank), otherwise the plain <see cref="Arguments"/>
    /// template. Never returns null.</summary>
    public string GetTemplateFor(EmulatorLaunchKind kind) => kind switch
    {
        EmulatorLaunchKind.Disk => DiskArguments,
        EmulatorLaunchKind.Prg => PrgArguments,
        EmulatorLaunchKind.Crt => CrtArguments,
        EmulatorLaunchKind.Tape => TapeArguments,
        EmulatorLaunchKind.Sid => SidArguments,
        _ => null,
    } is { } v && !string.IsNullOrWhiteSpace(v) ? v : Arguments;
}

/// <summary>Maps file extensions to the <see cref="EmulatorLaunchKind"/> an emulator can open
/// them as.</summary>
public static class EmulatorFileKinds
{
    /// <summary>The launch kind for <paramref name="extension"/> (lowercase, no dot), or null when
    /// that extension isn't an emulator-openable C64 payload.</summary>
    public static EmulatorLaunchKind? FromExtension(string extension) => extension.ToLowerInvariant() switch
    {
        "d64" or "g64" or "d71" or "g71" or "d81" or "d80" or "d82" or "dnp" => EmulatorLaunchKind.Disk,
        "prg" or "p00" => EmulatorLaunchKind.Prg,
        "crt" => EmulatorLaunchKind.Crt,
        "t64" or "tap" => EmulatorLaunchKind.Tape,
        "sid" or "mus" => EmulatorLaunchKind.Sid,
        _ => null,
    };
}

/// <summary>
/// A ready-to-add catalogue entry for a well-known emulator. It is only a seed for the user's own
/// <see cref="EmulatorProfile"/> (copied via <see cref="CreateProfile"/> when the user clicks
/// "+ Add preset"); this feature never downloads, invents, or guesses an executable path. Mirrors
/// each emulator's real command-line flags — see <c>EmulatorPresets</c>.
/// </summary>
public sealed record EmulatorPreset(
    string Id,
    string Name,
    string ExeHint,
    string Arguments,
    string? DiskArguments = null,
    string? PrgArguments = null,
    string? CrtArguments = null,
    string? TapeArguments = null,
    string? SidArguments = null,
    string? InImageArguments = null,
    string? AttachDiskArguments = null,
    string? AttachTapeArguments = null)
{
    /// <summary>Materialises this preset as a new, unsaved <see cref="EmulatorProfile"/>, copying
    /// its preset id so the UI can offer a safe reset-to-prefilled.</summary>
    public EmulatorProfile CreateProfile(string exePath = "") => new()
    {
        Name = Name,
        ExePath = exePath,
        Arguments = Arguments,
        DiskArguments = DiskArguments,
        PrgArguments = PrgArguments,
        CrtArguments = CrtArguments,
        TapeArguments = TapeArguments,
        SidArguments = SidArguments,
        InImageArguments = InImageArguments,
        AttachDiskArguments = AttachDiskArguments,
        AttachTapeArguments = AttachTapeArguments,
        PresetId = Id,
    };

    public override string ToString() => Name;
}
