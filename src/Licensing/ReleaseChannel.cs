/*
 * Holds the three release-channel names and checks whether a string names one, ignoring case and
 * surrounding whitespace.
 */
namespace C64UManager.Core.Licensing;

public static class ReleaseChannel
{
    public const string Alpha  = "alpha";
    public const string Beta   = "beta";
    public const string Stable = "stable";

    public static readonly IReadOnlyList<string> All = [Alpha, Beta, Stable];

    /// <summary>
    /// Null or whitespace-only input returns false; " BETA " passes once trimmed and lowercased to
    /// "beta".
    /// </summary>
    public static bool IsValid(string? channel) =>
        !string.IsNullOrWhiteSpace(channel) &&
        All.Contains(channel.Trim().ToLowerInvariant());
}
