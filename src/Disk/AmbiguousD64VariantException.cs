/*
 * Exception for an image that several D64 DOS variants fit; it keeps every matching candidate.
 */
namespace C64UManager.Core.Disk;

public sealed class AmbiguousD64VariantException : Exception
{
    public IReadOnlyList<D64DosVariant> Candidates { get; }

    public AmbiguousD64VariantException(IReadOnlyList<D64DosVariant> candidates)
        : base($"Multiple D64 DOS variants match this image: {string.Join(", ", candidates)}.")
    {
        Candidates = candidates;
    }
}
