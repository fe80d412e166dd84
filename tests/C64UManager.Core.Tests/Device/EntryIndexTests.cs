/*
 * Tests that EntryIndexService keeps the first disk name, entry name and type under which each Uid
 * was registered. The index is flushed and then reloaded by a second instance that shares the same
 * SettingsService, and the test checks that entry-index.json sits beside that service's
 * settings.json.
 */
using C64UManager.Core.Disk;
using C64UManager.Core.Indexing;
using C64UManager.Core.Settings;

namespace C64UManager.Core.Tests.Device;

public class EntryIndexTests
{
    [Fact]
    public async Task Index_FirstSightingSurvivesFlushAndReload()
    {
        var dir = Directory.CreateTempSubdirectory("c64u-index-");
        try
        {
            var settings = new SettingsService(Path.Combine(dir.FullName, "settings.json"));
            var game = Entry("GAME", CbmFileType.PRG, Guid.NewGuid());
            var notes = Entry("NOTES", CbmFileType.SEQ, Guid.NewGuid());
            var index = new EntryIndexService(settings);
            await index.LoadAsync();
            // The Guid.Empty entry is not kept: after the reload, Count is 2, the game and the
            // notes.
            index.Register("DISK ONE", [game, notes, Entry("NO UID", CbmFileType.PRG, Guid.Empty)]);
            // The same Uid registered again under another disk and name must not replace its first
            // sighting, as the final assert checks.
            index.Register("DISK TWO", [game with { Name = "GAME V2" }]);
            await index.FlushAsync();

            var reloaded = new EntryIndexService(settings);
            await reloaded.LoadAsync();

            Assert.Equal(Path.Combine(dir.FullName, "entry-index.json"), reloaded.FilePath);
            Assert.Equal(2, reloaded.Count);
            Assert.True(reloaded.Contains(notes.Uid));
            var first = reloaded.Get(game.Uid)!;
            Assert.Equal(("DISK ONE", "GAME", CbmFileType.PRG), (first.FirstSeenDiskName, first.FirstSeenEntryName, first.FirstSeenType));
        }
        finally
        {
            dir.Delete(recursive: true);
        }
    }

    private static CbmEntry Entry(string name, CbmFileType type, Guid uid)
        => new(name, Petscii.FromAscii(name), type, 17, 0, 1, false, true) { Uid = uid };
}
