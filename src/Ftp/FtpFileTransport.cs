/*
 * Presents an injected FTP client as a device-neutral file transport. Each operation hands its
 * arguments straight to that client and returns the client's task, so connecting, retries and
 * errors behave exactly as the client defines them. The only state of its own is an event
 * subscription: the constructor hooks the client's activity event and re-raises it, and disposal
 * unhooks it.
 */
using FluentFTP;

namespace C64UManager.Core.Ftp;

/// <summary>
/// Adapts the concrete <see cref="IC64UFtpClient"/> to the device-neutral
/// <see cref="IC64UFileTransport"/>. Every member forwards verbatim — the wrapper
/// exists only to expose file operations without file-server vocabulary;
/// Ultimate-specific surfaces keep using <see cref="IC64UFtpClient"/> directly.
/// </summary>
public sealed class FtpFileTransport : IC64UFileTransport, IAsyncDisposable
{
    private readonly IC64UFtpClient _ftp;

    public FtpFileTransport(IC64UFtpClient ftp)
    {
        _ftp = ftp;
        // This subscription keeps the handler on the wrapped client's event until DisposeAsync
        // removes it.
        _ftp.ActivityChanged += ForwardActivity;
    }

    /// <summary>
    /// Subscribers receive this wrapper as the sender, not the inner client; true means an
    /// operation started and false that it ended.
    /// </summary>
    private void ForwardActivity(object? sender, bool started) => ActivityChanged?.Invoke(this, started);

    public bool IsConnected => _ftp.IsConnected;
    public event EventHandler<bool>? ActivityChanged;

    public Task ConnectAsync(CancellationToken ct = default) => _ftp.ConnectAsync(ct);
    public Task DisconnectAsync(CancellationToken ct = default) => _ftp.DisconnectAsync(ct);

    public Task<IReadOnlyList<RemoteEntry>> ListAsync(string path, CancellationToken ct = default) => _ftp.ListAsync(path, ct);
    public Task DownloadAsync(string remotePath, Stream destination, IProgress<long>? progress, CancellationToken ct = default) =>
        _ftp.DownloadAsync(remotePath, destination, progress, ct);
    public Task DownloadFromOffsetAsync(string remotePath, Stream destination, long offset, IProgress<long>? progress, CancellationToken ct = default) =>
        _ftp.DownloadFromOffsetAsync(remotePath, destination, offset, progress, ct);
    public Task UploadAsync(Stream source, string remotePath, IProgress<long>? progress, CancellationToken ct = default) =>
        _ftp.UploadAsync(source, remotePath, progress, ct);
    public Task DeleteFileAsync(string remotePath, CancellationToken ct = default) => _ftp.DeleteFileAsync(remotePath, ct);
    public Task DeleteDirectoryAsync(string remotePath, CancellationToken ct = default) => _ftp.DeleteDirectoryAsync(remotePath, ct);
    public Task RenameAsync(string fromPath, string toPath, CancellationToken ct = default) => _ftp.RenameAsync(fromPath, toPath, ct);
    public Task MakeDirectoryAsync(string remotePath, CancellationToken ct = default) => _ftp.MakeDirectoryAsync(remotePath, ct);
    public Task<bool> FileExistsAsync(string remotePath, CancellationToken ct = default) => _ftp.FileExistsAsync(remotePath, ct);

    /// <summary>
    /// Only the forwarding handler is detached; the wrapped client is neither disconnected nor
    /// disposed here.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _ftp.ActivityChanged -= ForwardActivity;
        return ValueTask.CompletedTask;
    }
}
