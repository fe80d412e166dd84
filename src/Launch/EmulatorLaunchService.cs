#nullable enable
using System.Diagnostics;

namespace C64UManager.Core.Launch;

/// <summary>Launches the image/file currently loaded on the C64U in the profile's emulator.
/// Knows nothing about VICE/RetroArch/etc. — all of that is argument templates.</summary>
public sealed class EmulatorLaunchService
{
    /// <summary>Starts the emulator with the request's kind-specific template. Throws
    /// <see cref="EmulatorLaunchException"/> on a missing/unconfigured executable.</summary>
    public void Launch(EmulatorProfile profile, EmulatorLaunchRequest request)
        => LaunchRaw(profile, BuildArgumentList(profile.GetTemplateFor(request.Kind), request));

    /// <summary>
    /// Throws <see cref="EmulatorLaunchException"/> if the executable is unconfigured or missing.
    /// The caller is expected to have substituted any <c>{image}</c>/<c>{entry}</c> tokens already —
    /// this only validates and starts the process.
    /// </summary>
    public void LaunchRaw(EmulatorProfile profile, IReadOnlyList<string> args)
    {
        if (string.IsNullOrWhiteSpace(profile.ExePath))
            throw new EmulatorLaunchException("No executable is configured for \"" + profile.Name
                + "\". Pick one in Settings > Emulators.");

        if (!File.Exists(profile.ExePath))
            throw new EmulatorLaunchException($"The executable for \"{profile.Name}\" was not found at:\n{profile.ExePath}\nRe-browse it in Settings > Emulators.");

        var psi = new ProcessStartInfo
        {
            FileName = profile.ExePath,
            WorkingDirectory = Path.GetDirectoryName(profile.ExePath) ?? "",
            UseShellExecute = false,
        };
        // ArgumentList passes each segment as a separate argument, so spaces in substituted paths
        // need no extra quoting.
        foreach (var arg in args)
            psi.ArgumentList.Add(arg);

        // Failures from Process.Start are rewrapped so callers only need to catch
        // EmulatorLaunchException; the launch exception thrown for a null process is passed
        // through unchanged.
        try
        {
            // The Process handle is disposed at once; the emulator keeps running independently and
            // is never waited on.
            using var proc = Process.Start(psi)
                ?? throw new EmulatorLaunchException("Windows refused to start \"" + profile.Name + "\".");
        }
        catch (Exception ex) when (ex is not EmulatorLaunchException)
        {
            throw new EmulatorLaunchException("Could not start \"" + profile.Name + "\": " + ex.Message);
        }

        // Counted only after a successful start, so failed launches are not recorded.
        C64UManager.Core.Telemetry.SessionTelemetry.Counters?.Count(
            TelemetryKeyFor(profile), 1);
    }

    // Presets are the catalogue's standard emulators; anything custom is recorded as "other" —
    // only the kind is interesting, the profile's path/arguments are user data that never leaves
    // the machine in any form.
    private static readonly Dictionary<string, string> PresetTelemetryKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        [EmulatorPresets.ViceX64Sc.Id] = "emulator.launch.vice-x64sc",
        [EmulatorPresets.ViceVsid.Id] = "emulator.launch.vice-vsid",
        [EmulatorPresets.ViceX128.Id] = "emulator.launch.vice-x128",
        [EmulatorPresets.Denise.Id] = "emulator.launch.denise",
        [EmulatorPresets.Hoxs64.Id] = "emulator.launch.hoxs64",
        [EmulatorPresets.Ccs64.Id] = "emulator.launch.ccs64",
        [EmulatorPresets.RetroArchVice.Id] = "emulator.launch.retroarch-vice",
    };

    /// <summary>
    /// Preset ids are matched case-insensitively; a blank or unknown id falls back to the "other"
    /// key.
    /// </summary>
    private static string TelemetryKeyFor(EmulatorProfile profile)
        => !string.IsNullOrEmpty(profile.PresetId) && PresetTelemetryKeys.TryGetValue(profile.PresetId, out var key)
            ? key : "emulator.launch.other";

    /// <summary>
    /// Splits an argument template on whitespace (double quotes group text containing spaces, and
    /// are themselves stripped) then replaces each whitespace-delimited segment's
    /// <c>{token}</c> placeholders with their <paramref name="request"/> values. Throws
    /// <see cref="EmulatorLaunchException"/> for an unknown or unresolvable token.
    /// </summary>
    public static IReadOnlyList<string> BuildArgumentList(string template, EmulatorLaunchRequest request)
    {
        var result = new List<string>();
        foreach (var segment in SplitTemplate(template))
            result.Add(SubstituteTokens(segment, request));
        return result;
    }

    /// <summary>Substitutes every <c>{name}</c> token in one segment. Anything outside a token's
    /// braces is copied verbatim.</summary>
    private static string SubstituteTokens(string segment, EmulatorLaunchRequest request)
    {
        var sb = new System.Text.StringBuilder(segment.Length);
        for (int i = 0; i < segment.Length; i++)
        {
            if (segment[i] != '{') { sb.Append(segment[i]); continue; }

            int close = segment.IndexOf('}', i + 1);
            if (close < 0)
                throw new EmulatorLaunchException("Argument template has an unclosed '{' in \"" + segment + "\".");

            string token = segment.Substring(i + 1, close - i - 1);
            sb.Append(ResolveToken(token, request));
            // Skips past the closing brace; braces nested inside a token are not supported, and
            // the inner text goes to ResolveToken as it is.
            i = close;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Token names are case-insensitive, so {FILE} and {file} both resolve.
    /// </summary>
    private static string ResolveToken(string token, EmulatorLaunchRequest request) => token.ToLowerInvariant() switch
    {
        "file" => request.FilePath ?? throw new EmulatorLaunchException("This launch has no file path for {file}."),
        "dir" => Path.GetDirectoryName(request.FilePath ?? "") is { Length: > 0 } dir ? dir
             : throw new EmulatorLaunchException("This launch has no folder for {dir}."),
        "image" => request.ImagePath ?? throw new EmulatorLaunchException("{image} only works when launching an entry inside a disk image."),
        "entry" => request.EntryName ?? throw new EmulatorLaunchException("{entry} only works when launching an entry inside a disk image."),
        _ => throw new EmulatorLaunchException("Unknown token {" + token + "} in the argument template. Supported: {file} {dir} {image} {entry}."),
    };

    /// <summary>Splits a template on whitespace, treating double quotes as grouping. A quoted group
    /// is kept as one token with the quotes removed. Keeps any unmatched trailing text in the
    /// current token.</summary>
    internal static IEnumerable<string> SplitTemplate(string template)
    {
        var current = new System.Text.StringBuilder();
        bool inQuotes = false;
        bool tokenOpen = false;

        foreach (char c in template)
        {
            // A quote toggles grouping and marks the token open, so an empty pair "" still yields
            // an empty argument; an unmatched quote swallows the rest of the template into one
            // token.
            if (c == '"') { inQuotes = !inQuotes; tokenOpen = true; continue; }
            if (!inQuotes && char.IsWhiteSpace(c))
            {
                // Runs of whitespace produce no empty tokens because a token is emitted only when
                // one is open.
                if (tokenOpen) { yield return current.ToString(); current.Clear(); tokenOpen = false; }
                continue;
            }
            current.Append(c);
            tokenOpen = true;
        }
        if (tokenOpen) yield return current.ToString();
    }
}
