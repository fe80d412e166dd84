/*
 * Immutable record pairing a hash with its platform, core source and per-source values.
 */
namespace C64UManager.Core.Licensing;

public sealed record MachineFingerprint(
    string Hash,
    string Platform,
    string CoreSourceName,
    string CoreSourceId,
    IReadOnlyDictionary<string, string> Sources);
