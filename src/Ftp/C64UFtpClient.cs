using System.Net.Sockets;
using FluentFTP;
using FluentFTP.Exceptions;
using C64UManager.Core.Settings;
using C64UManager.Core.Telemetry;

namespace C64UManager.Core.Ftp;

/// <summary>
/// FluentFTP-backed implementation. Lazily connects; transparently reconnects on
/// transport failures.
/// </summary>
public sealed class C64UFtpClient : IC64UFtpClient, IAsyncDisposable
{
    private readonly SettingsService _settings;
    /// <summary>
    /// All connect, disconnect, dispose and operation paths take this gate, so at most one FTP
    /// command sequence runs on the shared session at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private AsyncFtpClient? _client;
    // Set when an operation is aborted mid-stream (ASCII download cancel): the
    // server keeps sending the partial file afterwards, so the control channel's
    // command/response parity is gone. Forces a fresh connection on next use.
    private volatile bool _possiblyDesynced;
    private bool _disposed;

    public C64UFtpClient(SettingsService settings) => _settings = settings;

    public bool IsConnected => _client?.IsConnected ?? false;

    /// <summary>Raised with true when an FTP operation starts, false when it ends.</summary>
    public event EventHandler<bool>? ActivityChanged;

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try { await ConnectInternalAsync(ct); }
        finally { _gate.Release(); }
    }

    private async Task ConnectInternalAsync(CancellationToken ct)
    {
        // Any previous session is torn down first; a failed Disconnect is ignored so a dead socket
        // never blocks the reconnect.
        if (_client is not null)
        {
            try { await _client.Disconnect(ct); } catch { /* best effort */ }
            await _client.DisposeAsync();
            _client = null;
        }

        var s = _settings.Current;
        // Empty credentials fall back to the conventional anonymous FTP login.
        var user = string.IsNullOrEmpty(s.Ftp.Username) ? "anonymous" : s.Ftp.Username;
        var pass = string.IsNullOrEmpty(s.Ftp.Password) ? "anonymous@" : s.Ftp.Password;
        var client = new AsyncFtpClient(s.Device.Host, user, pass, s.Ftp.Port);
        // Fail fast when the device is off or unreachable: FluentFTP's defaults
        // were a 15 s connect and a 30 s read timeout, which the user experienced
        // as an app that appeared hung. (GetListing needs the data-connection
        // timeout, not just Config.ReadTimeout.)
        client.Config.ConnectTimeout = 5000;
        client.Config.ReadTimeout = 15000;
        client.Config.DataConnectionConnectTimeout = 5000;
        client.Config.DataConnectionReadTimeout = 15000;
        // One retry keeps the total wait on an unreachable device near the short timeouts above.
        client.Config.RetryAttempts = 1;
        try { await client.Connect(ct); }
        catch { await client.DisposeAsync(); throw; }
        // Assigned only after Connect succeeds, so a failed connect leaves _client null and the
        // next call connects again.
        _client = client;
        _possiblyDesynced = false; // a fresh session starts in sync
    }

    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (_client is null) return;
            try { await _client.Disconnect(ct); } catch { }
            await _client.DisposeAsync();
            _client = null;
        }
        finally { _gate.Release(); }
    }

    private async Task<T> WithReconnectAsync<T>(Func<AsyncFtpClient, Task<T>> op, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        // Raised after the gate is taken, so listeners see one start/end pair per serialized
        // operation, including its single retry.
        ActivityChanged?.Invoke(this, true);
        try
        {
            await EnsureConnectedLockedAsync(ct);
            try
            {
                return await op(_client!);
            }
            // The ASCII download cancel path: the row had to be
            // stopped, so the control channel is left desynchronised (see
            // _possiblyDesynced). Don't retry or reconnect here — every target
            // downstream checks for OperationCanceledException and surfaces it as
            // a cancel. Deliberately before the IsConnectionLost catch: if that
            // ever changes to treat cancellation as a transport fault, the cancel
            // would silently turn into a retry.
            catch (OperationCanceledException)
            {
                _possiblyDesynced = true;
                throw;
            }
            // 451/421 is the drive answering "busy" — the Ultimate's ROM ↔
            // software mode switch (see C64StatusReader) takes tenths of a
            // second. Wait it out on the SAME session: nothing malfunctioned,
            // and tearing the connection down would race the drive switch with
            // a fresh LIST.
            catch (FtpCommandException ex) when (IsTransientServerBusy(ex))
            {
                // Only one retry: if the drive is still busy, the second FtpCommandException
                // propagates to the caller.
                await Task.Delay(TransientBusyRetryDelay, ct);
                return await op(_client!);
            }
            catch (Exception ex) when (IsConnectionLost(ex))
            {
                // The retry runs once on the new session; a second transport failure escapes to
                // the caller.
                await ConnectInternalAsync(ct);
                return await op(_client!);
            }
        }
        finally
        {
            ActivityChanged?.Invoke(this, false);
            _gate.Release();
        }
    }

    private Task WithReconnectAsync(Func<AsyncFtpClient, Task> op, CancellationToken ct) =>
        WithReconnectAsync(async c => { await op(c); return true; }, ct);

    /// <summary>Must be called with _gate held.</summary>
    private async Task EnsureConnectedLockedAsync(CancellationToken ct)
    {
        // A connected but possibly desynchronised session is replaced, because its next reply
        // could belong to an earlier command.
        if (_client is not null && _client.IsConnected && !_possiblyDesynced) return;
        await ConnectInternalAsync(ct);
    }

    private static bool IsConnectionLost(Exception ex) =>
        ex is FtpException or IOException or SocketException or ObjectDisposedException or TimeoutException;

    private static readonly TimeSpan TransientBusyRetryDelay = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// FTP replies 451/421 while the drive refuses to talk, e.g. during the
    /// Ultimate's ROM ↔ software switch. The fix is a short wait — see
    /// <see cref="WithReconnectAsync{T}"/>.
    /// </summary>
    private static bool IsTransientServerBusy(FtpCommandException ex) =>
        ex.CompletionCode is "451" or "421";

    public async Task<IReadOnlyList<RemoteEntry>> ListAsync(string path, CancellationToken ct = default)
    {
        try
        {
            // The drive-unavailable catch wraps the whole retry, so it only sees a 451 that
            // survived the one busy retry.
            return await WithReconnectAsync(async c =>
            {
                var items = await c.GetListing(NormalizePath(path), ct);
                var result = new List<RemoteEntry>(items.Length);
                foreach (var i in items)
                {
                    if (i.Name is "." or "..") continue;
                    result.Add(new RemoteEntry(
                        Name: i.Name,
                        FullPath: i.FullName,
                        Type: i.Type switch
                        {
                            FtpObjectType.Directory => RemoteEntryType.Directory,
                            FtpObjectType.Link => RemoteEntryType.Link,
                            _ => RemoteEntryType.File
                        },
                        Size: i.Size,
                        Modified: i.Modified));
                }
                return result;
            }, ct);
        }
        // A 451/550 answer to a listing means the device cannot serve that drive
        // — e.g. the SD card is missing or unreadable. That is a human-relevant
        // fact, so speak plainly; anything that isn't a recognisable drive token
        // keeps propagating untouched.
        catch (FtpCommandException ex) when (ex.CompletionCode is "451" or "550")
        {
            var message = BuildDriveUnavailableMessage(path);
            if (message is null)
            {
                // A bare throw keeps the original FtpCommandException and its stack for non-drive
                // paths.
                throw;
            }

            throw new IOException(message, ex);
        }
    }

    /// <summary>
    /// The drive described by a remote path, but only for the roots where the
    /// human-level story is genuinely "not present": <c>/SD</c> or
    /// <c>/SD/&lt;sub&gt;</c> means the SD card, <c>/Usb0</c>…<c>/UsbN</c> the
    /// mount. Non-drive paths return null and keep the raw error.
    /// </summary>
    private static string? BuildDriveUnavailableMessage(string path)
    {
        // Only the first segment counts: "/SD/games" and "sd" both give "SD"; a null or "/" path
        // gives an empty root.
        var root = (path ?? "").TrimStart('/').Split('/', 2)[0];
        if (string.IsNullOrEmpty(root))
        {
            return null;
        }

        if (string.Equals(root, "SD", StringComparison.OrdinalIgnoreCase))
        {
            return "No SD card inserted (or the card is unreadable).";
        }

        // Any root starting with "Usb" matches, e.g. "Usb0" or "Usb12", and its name is shown as
        // written.
        if (root.StartsWith("Usb", StringComparison.OrdinalIgnoreCase))
        {
            return $"USB drive '{root}' is not connected.";
        }

        return null;
    }

    public Task DownloadAsync(string remotePath, Stream destination, IProgress<long>? progress, CancellationToken ct = default)
    {
        long start = destination.CanSeek ? destination.Position : 0;
        return WithReconnectAsync(async c =>
        {
            // A retry after a broken-off transfer writes over the first attempt's bytes, not after them.
            if (destination.CanSeek) destination.Position = start;
            var p = progress is null ? null : new Progress<FtpProgress>(pr => progress.Report(pr.TransferredBytes));
            // Offset 0 downloads the whole file; only full downloads count toward the
            // transferred-file telemetry.
            // FluentFTP answers a transfer that broke off with false rather than an exception.
            if (!await c.DownloadStream(destination, NormalizePath(remotePath), 0, p, token: ct))
                throw new IOException($"Download of '{remotePath}' broke off.");
            SessionTelemetry.Counters?.OnFileTransferred();
        }, ct);
    }

    public Task DownloadFromOffsetAsync(
        string remotePath,
        Stream destination,
        long offset,
        IProgress<long>? progress,
        CancellationToken ct = default)
    {
        long start = destination.CanSeek ? destination.Position : 0;
        return WithReconnectAsync(async c =>
        {
            // A retry after a broken-off transfer writes over the first attempt's bytes, not after them.
            if (destination.CanSeek) destination.Position = start;
            var p = progress is null ? null : new Progress<FtpProgress>(pr => progress.Report(pr.TransferredBytes));
            // Resumes at the given byte offset; the caller's stream must already hold the first
            // offset bytes.
            if (!await c.DownloadStream(destination, NormalizePath(remotePath), offset, p, token: ct))
                throw new IOException($"Download of '{remotePath}' broke off.");
        }, ct);
    }

    public Task UploadAsync(Stream source, string remotePath, IProgress<long>? progress, CancellationToken ct = default) =>
        WithReconnectAsync(async c =>
        {
            var p = progress is null ? null : new Progress<FtpProgress>(pr => progress.Report(pr.TransferredBytes));
            // Overwrites an existing remote file and creates missing parent directories.
            // A broken-off upload is answered with Failed rather than an exception; the retry sends
            // a seekable source from its start again.
            if (await c.UploadStream(source, NormalizePath(remotePath), FtpRemoteExists.Overwrite, createRemoteDir: true, progress: p, token: ct) == FtpStatus.Failed)
                throw new IOException($"Upload of '{remotePath}' broke off.");
            SessionTelemetry.Counters?.OnFileTransferred();
        }, ct);

    public Task DeleteFileAsync(string remotePath, CancellationToken ct = default) =>
        WithReconnectAsync(c => c.DeleteFile(NormalizePath(remotePath), ct), ct);

    public Task DeleteDirectoryAsync(string remotePath, CancellationToken ct = default) =>
        WithReconnectAsync(c => c.DeleteDirectory(NormalizePath(remotePath), ct), ct);

    public Task RenameAsync(string fromPath, string toPath, CancellationToken ct = default) =>
        WithReconnectAsync(async c => await c.Rename(NormalizePath(fromPath), NormalizePath(toPath), ct), ct);

    public Task MakeDirectoryAsync(string remotePath, CancellationToken ct = default) =>
        WithReconnectAsync(async c => await c.CreateDirectory(NormalizePath(remotePath), ct), ct);

    public Task<bool> FileExistsAsync(string remotePath, CancellationToken ct = default) =>
        WithReconnectAsync(c => c.FileExists(NormalizePath(remotePath), ct), ct);

    /// <summary>FluentFTP/C64U treat path separators loosely; ensure the leading "/".</summary>
    private static string NormalizePath(string path)
    {
        // A null or empty path means the root.
        if (string.IsNullOrEmpty(path)) return "/";
        path = path.Replace('\\', '/');
        if (!path.StartsWith('/')) path = "/" + path;
        return path;
    }

    public async ValueTask DisposeAsync()
    {
        // Waits for the gate so a running operation finishes before the client is torn down.
        await _gate.WaitAsync().ConfigureAwait(false);
        bool alreadyDisposed;
        try
        {
            alreadyDisposed = _disposed;
            if (!alreadyDisposed)
            {
                _disposed = true;
                if (_client is not null)
                {
                    try { await _client.Disconnect(); } catch { }
                    await _client.DisposeAsync();
                    _client = null;
                }
            }
        }
        finally { _gate.Release(); }
        // The semaphore is disposed only after release, and only by the first DisposeAsync; later
        // calls do nothing.
        if (!alreadyDisposed) _gate.Dispose();
    }
}
