using C64UManager.Core.Ftp;

namespace C64UManager.Core.Tests.Device;

public class FtpTests
{
    [Fact]
    public async Task Transport_UploadListDownloadRenameAndDelete()
    {
        using var server = StandIn.Ftp();
        await using var ftp = new C64UFtpClient(server.Settings(host: "127.0.0.1"));
        await using var files = new FtpFileTransport(ftp);
        var data = new byte[5000];
        // The fixed seed 7 gives the same 5000 bytes on each run.
        new Random(7).NextBytes(data);

        await files.UploadAsync(new MemoryStream(data), "/Games/New/x.prg", null);
        var entry = Assert.Single(await files.ListAsync("/Games/New"));
        Assert.Equal(("x.prg", RemoteEntryType.File, 5000L), (entry.Name, entry.Type, entry.Size));

        var whole = new MemoryStream();
        await files.DownloadAsync("/Games/New/x.prg", whole, null);
        Assert.Equal(data, whole.ToArray());
        var rest = new MemoryStream();
        // From offset 1000 the copy must hold bytes 1000 to 4999 only, 4000 bytes.
        await files.DownloadFromOffsetAsync("/Games/New/x.prg", rest, 1000, null);
        Assert.Equal(data[1000..], rest.ToArray());

        // The rename also moves the file up from /Games/New into /Games.
        await files.RenameAsync("/Games/New/x.prg", "/Games/y.prg");
        Assert.False(await files.FileExistsAsync("/Games/New/x.prg"));
        Assert.True(await files.FileExistsAsync("/Games/y.prg"));
        await files.DeleteFileAsync("/Games/y.prg");
        Assert.False(await files.FileExistsAsync("/Games/y.prg"));

        await files.UploadAsync(new MemoryStream(data), "/Games/New/z.prg", null);
        await files.MakeDirectoryAsync("/Empty");
        // Deleting /Games must also remove its New subfolder and z.prg inside it, leaving only
        // Empty at the root and no Games folder in the server's root on disk.
        await files.DeleteDirectoryAsync("/Games");
        Assert.Equal(["Empty"], (await files.ListAsync("/")).Select(e => e.Name));
        Assert.False(Directory.Exists(Path.Combine(server.Root, "Games")));
    }

    [Fact]
    public async Task Transport_TransferThatBreaksOffIsRetriedFromTheStart()
    {
        using var server = StandIn.Ftp();
        await using var ftp = new C64UFtpClient(server.Settings(host: "127.0.0.1"));
        // The file is large so that the transfer takes more than one read or write, which
        // BreakOnce needs before it throws.
        var data = new byte[300_000];
        new Random(9).NextBytes(data);

        // FluentFTP returns Failed for an I/O error in the upload; a timeout in the download throws.
        await ftp.UploadAsync(new BreaksOnceStream(data, new IOException("broken")), "/big.prg", null);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(server.Root, "big.prg")));
        // The download target starts empty, so its first write passes at Position 0 and a later
        // write throws TimeoutException once; the assert requires the stream to end up equal to
        // the whole file.
        var copy = new BreaksOnceStream([], new TimeoutException());
        await ftp.DownloadAsync("/big.prg", copy, null);
        Assert.Equal(data, copy.ToArray());
    }

    /// <summary>Throws once, at its second read or write, as a transfer does when its connection breaks.</summary>
    private sealed class BreaksOnceStream : MemoryStream
    {
        /// <summary>
        /// Holds the exception until it is thrown, then becomes null, so each instance breaks at
        /// most once.
        /// </summary>
        private Exception? _break;
        /// <summary>
        /// Filling through base.Write skips the override so the initial data cannot trigger the
        /// break, and Position is reset so reading starts at the first byte.
        /// </summary>
        public BreaksOnceStream(byte[] data, Exception breaks) { base.Write(data); Position = 0; _break = breaks; }
        private void BreakOnce()
        {
            // Position 0 lets the first call through: nothing has been read from the upload source
            // yet, and nothing has been written to the empty download target.
            if (_break is null || Position == 0) return;
            var e = _break;
            _break = null;
            throw e;
        }
        public override int Read(byte[] buffer, int offset, int count) { BreakOnce(); return base.Read(buffer, offset, count); }
        public override int Read(Span<byte> buffer) { BreakOnce(); return base.Read(buffer); }
        public override void Write(byte[] buffer, int offset, int count) { BreakOnce(); base.Write(buffer, offset, count); }
        public override void Write(ReadOnlySpan<byte> buffer) { BreakOnce(); base.Write(buffer); }
    }
}
