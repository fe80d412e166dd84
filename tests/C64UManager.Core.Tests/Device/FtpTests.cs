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
        new Random(7).NextBytes(data);

        await files.UploadAsync(new MemoryStream(data), "/Games/New/x.prg", null);
        var entry = Assert.Single(await files.ListAsync("/Games/New"));
        Assert.Equal(("x.prg", RemoteEntryType.File, 5000L), (entry.Name, entry.Type, entry.Size));

        var whole = new MemoryStream();
        await files.DownloadAsync("/Games/New/x.prg", whole, null);
        Assert.Equal(data, whole.ToArray());
        var rest = new MemoryStream();
        await files.DownloadFromOffsetAsync("/Games/New/x.prg", rest, 1000, null);
        Assert.Equal(data[1000..], rest.ToArray());

        await files.RenameAsync("/Games/New/x.prg", "/Games/y.prg");
        Assert.False(await files.FileExistsAsync("/Games/New/x.prg"));
        Assert.True(await files.FileExistsAsync("/Games/y.prg"));
        await files.DeleteFileAsync("/Games/y.prg");
        Assert.False(await files.FileExistsAsync("/Games/y.prg"));

        await files.UploadAsync(new MemoryStream(data), "/Games/New/z.prg", null);
        await files.MakeDirectoryAsync("/Empty");
        await files.DeleteDirectoryAsync("/Games");
        Assert.Equal(["Empty"], (await files.ListAsync("/")).Select(e => e.Name));
        Assert.False(Directory.Exists(Path.Combine(server.Root, "Games")));
    }
}
