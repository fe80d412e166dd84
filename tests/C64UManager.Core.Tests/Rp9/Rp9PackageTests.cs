/*
 * Builds RP9 packages in memory as zip archives and checks that Rp9Package parses the XML manifest
 * and reads entries, both from a temp file and straight from bytes. Each assertion in the open
 * test traces back to one element of the manifest constant: priorities, trimmed text or image
 * types.
 */
using System.IO.Compression;
using System.Text;
using C64UManager.Core.Rp9;

namespace C64UManager.Core.Tests.Rp9;

public class Rp9PackageTests
{
    private const string Manifest = """
        <?xml version="1.0" encoding="utf-8"?>
        <rp9 xmlns="http://www.retroplatform.com">
          <application>
            <description>
              <title> Rocks </title>
              <rating>4</rating>
              <joystick>True</joystick>
              <entity type="publisher" priority="2">Second Soft</entity>
              <entity type="publisher" priority="1">1.3.6.1.4</entity>
              <entity type="publisher" priority="3">Third Soft</entity>
            </description>
            <configuration><system>c64</system><peripheral>joystick</peripheral></configuration>
            <media><d64 priority="2">side2.d64</d64><prg priority="1">game.prg</prg></media>
            <extras><image type="screen-title">t.png</image><image type="screen-running">r.png</image></extras>
          </application>
        </rp9>
        """;

    /// <summary>
    /// The archive is disposed in its own using block before ToArray because the zip central
    /// directory is only written on dispose; reading the stream earlier would give an incomplete
    /// archive.
    /// </summary>
    private static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
            foreach (var (name, text) in entries)
                using (var s = zip.CreateEntry(name).Open()) s.Write(Encoding.UTF8.GetBytes(text));
        return ms.ToArray();
    }

    [Fact]
    public void Open_ParsesManifestAndReadsEntries()
    {
        string path = Path.Combine(Path.GetTempPath(), $"pkg-{Guid.NewGuid():N}.rp9");
        File.WriteAllBytes(path, Zip((Rp9Manifest.ManifestEntryName, Manifest), ("Media/Game.PRG", "PRG")));
        try
        {
            using var pkg = Rp9Package.Open(path);
            var m = pkg.Manifest;

            // The title comes back without the spaces around it in the manifest.
            Assert.Equal(("Rocks", 4, true, "c64"), (m.Title, m.Rating, m.Joystick, m.System));
            // The priority-1 publisher entity is expected to be left out, and the other two come
            // back in priority order, 2 then 3.
            Assert.Equal(["Second Soft", "Third Soft"], m.Publishers.Select(p => p.DisplayText));
            // The prg with priority 1 beats the d64 with priority 2, so a lower number takes
            // precedence.
            Assert.Equal(("prg", "game.prg"), (m.PrimaryMedia!.Kind, m.PrimaryMedia.FileName));
            // The screen-running image is chosen over the screen-title one.
            Assert.Equal("r.png", m.Screenshot!.FileName);
            Assert.Null(m.Help);
            // The lookup ignores case, because the entry was stored as Media/Game.PRG.
            Assert.Equal("PRG"u8.ToArray(), pkg.TryReadEntry("media/game.prg"));
            Assert.Null(pkg.TryReadEntry("missing.d64"));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Bytes_WithoutManifestOrApplication_AreRejected()
    {
        Assert.Throws<InvalidDataException>(() => Rp9Package.ParseManifestFromBytes(Zip(("game.prg", "x"))));
        var noApp = Zip((Rp9Manifest.ManifestEntryName, "<rp9 xmlns=\"http://www.retroplatform.com\"/>"));
        // A manifest root without an application element is rejected, just like a zip that has no
        // manifest entry.
        Assert.Throws<InvalidDataException>(() => Rp9Package.ParseManifestFromBytes(noApp));
        Assert.Equal("x"u8.ToArray(), Rp9Package.TryReadEntryFromBytes(Zip(("a.txt", "x")), "A.TXT"));
    }
}
