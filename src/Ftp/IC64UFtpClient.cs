/*
 * Declares the FTP-side operations on the device: connect and disconnect, directory listing,
 * streamed download and upload with optional byte progress, and delete, rename, make-directory and
 * file-existence checks. It has the same members as IC64UFileTransport, and each method is
 * asynchronous and accepts a cancellation token.
 */
namespace C64UManager.Core.Ftp;

/// <summary>
/// Facade over the C64U's FTP surface.
/// </summary>
public interface IC64UFtpClient : IAsyncDisposable
{
    bool IsConnected { get; }
    event EventHandler<bool>? ActivityChanged;

    Task ConnectAsync(CancellationToken ct = default);
    Task DisconnectAsync(CancellationToken ct = default);

    Task<IReadOnlyList<RemoteEntry>> ListAsync(string path, CancellationToken ct = default);

    Task DownloadAsync(string remotePath, Stream destination, IProgress<long>? progress, CancellationToken ct = default);
    /// <summary>
    /// Differs from DownloadAsync only by the long offset argument.
    /// </summary>
    Task DownloadFromOffsetAsync(string remotePath, Stream destination, long offset, IProgress<long>? progress, CancellationToken ct = default);

    /// <summary>
    /// Progress is nullable, so callers may pass null to skip reporting.
    /// </summary>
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
