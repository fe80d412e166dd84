/*
 * Holds a detected D64 variant, null when undecided, plus every matching candidate.
 */
namespace C64UManager.Core.Disk;

public readonly record struct D64DosVariantResult(
    D64DosVariant? Variant,
    IReadOnlyList<D64DosVariant> Candidates);
