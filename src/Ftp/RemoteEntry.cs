namespace C64UManager.Core.Ftp;

/// <summary>One item of a remote directory listing.</summary>
public sealed record RemoteEntry(string Name, string FullPath, RemoteEntryType Type, long Size, DateTime Modified)
{
    /// <summary>Lower-case extension without the dot; empty for anything but files.</summary>
    public string Extension =>
        Type != RemoteEntryType.File ? "" : Path.GetExtension(Name).TrimStart('.').ToLowerInvariant();
}
