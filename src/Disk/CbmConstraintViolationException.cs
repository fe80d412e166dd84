namespace C64UManager.Core.Disk;

/// <summary>Raised by the CBM image writers such as <see cref="DnpWriter"/> when a
/// format constraint would be violated (disk full, name too long, etc.).</summary>
/// <param name="message">Human-readable description of the violation.</param>
public sealed class CbmConstraintViolationException(string message) : InvalidOperationException(message);
