#nullable enable
namespace C64UManager.Core.Launch;

/// <summary>
/// Everything the launch service needs to substitute an argument template's <c>{file}</c>,
/// <c>{dir}</c>, <c>{image}</c> and <c>{entry}</c> tokens.
/// </summary>
public sealed record EmulatorLaunchRequest(
    EmulatorLaunchKind Kind,
    string FilePath,
    string? ImagePath = null,
    string? EntryName = null);

/// <summary>
/// Thrown by <see cref="EmulatorLaunchService"/> when a launch can't proceed — a missing or
/// unconfigured executable, or an argument template that references a token this feature doesn't
/// know. The ViewModel catches this and shows its message verbatim.
/// </summary>
public sealed class EmulatorLaunchException : Exception
{
    /// <summary>
    /// Only a message is carried, with no inner exception, because the ViewModel shows it verbatim.
    /// </summary>
    public EmulatorLaunchException(string message) : base(message) { }
}
