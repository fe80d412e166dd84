namespace C64UManager.Core.Ftp;

/// <summary>
/// Backend-neutral file transport to the C64U.
/// </summary>
public interface IC64UFileTransport : IAsyncDisposable
{
    /// <summary>
    /// Reflects the transport's own connection state; callers should check it before issuing
    /// transfers rather than relying on each call to reconnect.
    /// </summary>
    bool IsConnected { get; }
    /// <summary>
    /// Raised with true when a transfer or command starts and false when it ends, so a UI busy
    /// indicator can follow it.
    /// </summary>
    event EventHandler<bool>? ActivityChanged;

    Task ConnectAsync(CancellationToken ct = default);
    Task DisconnectAsync(CancellationToken ct = default);

    Task<IReadOnlyList<RemoteEntry>> ListAsync(string path, CancellationToken ct = default);

    Task DownloadAsync(string remotePath, Stream destination, IProgress<long>? progress, CancellationToken ct = default);
    /// <summary>
    /// Resumes a partial download: bytes before offset are skipped on the remote side and the rest
    /// are written to destination as it stands.
    /// </summary>
    Task DownloadFromOffsetAsync(string remotePath, Stream destination, long offset, IProgress<long>? progress, CancellationToken ct = default);

    Task UploadAsync(Stream source, string remotePath, IProgress<long>? progress, CancellationToken ct = default);

    Task DeleteFileAsync(string remotePath, CancellationToken ct = default);
    Task DeleteDirectoryAsync(string remotePath, CancellationToken ct = default);
    Task RenameAsync(string fromPath, string toPath, CancellationToken ct = default);
    Task MakeDirectoryAsync(string remotePath, CancellationToken ct = default);

    /// <summary>
    /// Returns true when <paramref name="remotePath"/> resolves to a file.
    /// </summary>
    Task<bool> FileExistsAsync(string remotePath, CancellationToken ct = default);
}

/// <summary>
/// Kind of an entry in a remote directory listing.
/// </summary>
public enum RemoteEntryType { File, Directory, Link }
