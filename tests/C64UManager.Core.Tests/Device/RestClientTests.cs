using C64UManager.Core.Disk;
using C64UManager.Core.Rest;
using C64UManager.Core.Settings;
using C64UManager.Core.Telemetry;

namespace C64UManager.Core.Tests.Device;

public class RestClientTests
{
    [Fact]
    public async Task InfoAndDrives_CreatedDiskMountsAndEjectClearsIt()
    {
        using var device = StandIn.DeviceRest();
        Directory.CreateDirectory(Path.Combine(device.Root, "Games"));
        var rest = StandIn.RestClient(device.Settings());

        Assert.False(string.IsNullOrEmpty((await rest.GetVersionAsync()).Version));
        Assert.Contains("Ultimate", (await rest.GetInfoAsync()).Product);

        await rest.CreateD64Async("Games\\disk one.d64", diskName: "DISK ONE");
        var disk = D64Image.Open(File.ReadAllBytes(Path.Combine(device.Root, "Games", "disk one.d64")));
        // With no track count, the blank image has 35 tracks: 683 blocks minus the 19 of directory
        // track 18 gives 664 free, and TrimEnd drops the name's trailing spaces.
        Assert.Equal(("DISK ONE", 664), (Petscii.ToAscii(disk.DiskNameBytes).TrimEnd(), disk.BlocksFree));

        await rest.MountAsync("b", "/Games/disk one.d64", DiskType.D64, MountMode.ReadOnly);
        var b = Assert.Single(await rest.GetDrivesAsync(), d => d.Drive == "b");
        Assert.Equal(("9", "/Games/disk one.d64", "d64"), (b.Bus, b.ImagePath, b.ImageType));

        await rest.EjectAsync("b");
        // Drive a was never mounted, so after ejecting b every drive must report no image.
        Assert.All(await rest.GetDrivesAsync(), d => Assert.Null(d.ImagePath));

        // A missing image file comes back as a C64UApiException that carries the 404 status.
        var missing = await Assert.ThrowsAsync<C64UApiException>(() => rest.MountAsync("a", "/Games/none.d64"));
        Assert.Equal(404, missing.StatusCode);
    }

    [Fact]
    public async Task RunnersAndMachine_LoadIntoMemoryRecordWhatRanAndPowerOff()
    {
        using var device = StandIn.DeviceRest();
        // The first two bytes are the load address, low byte first: 0x01 | 0x08 << 8 = $0801,
        // followed by 2 data bytes, as the first expected line shows.
        File.WriteAllBytes(Path.Combine(device.Root, "game.prg"), [0x01, 0x08, 0xAA, 0xBB]);
        File.WriteAllBytes(Path.Combine(device.Root, "cart.crt"), new byte[80]);
        File.WriteAllBytes(Path.Combine(device.Root, "tune.sid"), new byte[124]);
        var rest = StandIn.RestClient(device.Settings());

        await rest.RunPrgAsync("/game.prg");
        // The uploaded PRG loads at $C000 with its 3 remaining bytes.
        await rest.LoadPrgPostAsync(new MemoryStream([0x00, 0xC0, 0x11, 0x22, 0x33]), "upload.prg");
        await rest.WriteMemAsync(0xC001, [0x44]);
        await rest.RunCrtAsync("/cart.crt");
        await rest.PlaySidAsync("/tune.sid", 2);
        await rest.ResetMachineAsync();
        await rest.SendMachineCommandAsync(MachineCommand.Reboot);

        Assert.Equal(new[]
        {
            "runners:run_prg /game.prg at $0801, 2 bytes",
            "runners:load_prg (upload 5 bytes) at $C000, 3 bytes",
            "machine:writemem $C001 44",
            "runners:run_crt /cart.crt 80 bytes",
            "runners:sidplay /tune.sid 124 bytes, song 2",
            "machine:reset",
            "machine:reboot",
        }, device.WaitForLine("machine:reboot").Skip(1));

        await rest.SendMachineCommandAsync(MachineCommand.PowerOff);
        Assert.True(device.HasExited);
        var off = await Assert.ThrowsAsync<C64UApiException>(() => rest.GetVersionAsync());
        Assert.True(off.IsTransport);
    }

    [Fact]
    public async Task Config_ReadSchemaSetAndFlashSaveLoadReset()
    {
        using var device = StandIn.DeviceRest();
        var rest = StandIn.RestClient(device.Settings());
        const string drive = "Drive A Settings";

        Assert.Contains(drive, await rest.GetConfigCategoryNamesAsync());
        Assert.Contains(new ConfigEntry("Drive Bus ID", "8"), await rest.GetConfigCategoryAsync(drive));
        var kinds = (await rest.GetConfigCategoryRichAsync(drive)).Select(v => v.Schema.Kind);
        // One kind per item of the category, in order: the enabled switch, the drive type list and
        // the ranged bus ID.
        Assert.Equal([ConfigItemKind.Bool, ConfigItemKind.Enum, ConfigItemKind.Integer], kinds);
        Assert.Equal(ConfigItemKind.Preset, (await rest.GetConfigItemSchemaAsync("Audio Mixer", "Vol UltiSid 1")).Schema.Kind);

        async Task<string?> BusId() => (await rest.GetConfigItemSchemaAsync(drive, "Drive Bus ID")).CurrentValue;
        // Set 9 and save it to flash, then set 10: the current value reads 10, loading from flash
        // brings back 9, and resetting to defaults gives the factory 8.
        await rest.SetConfigItemAsync(drive, "Drive Bus ID", "9");
        await rest.SaveConfigsToFlashAsync();
        await rest.SetConfigItemAsync(drive, "Drive Bus ID", "10");
        Assert.Equal("10", await BusId());
        await rest.LoadConfigsFromFlashAsync();
        Assert.Equal("9", await BusId());
        await rest.ResetConfigsToDefaultAsync();
        Assert.Equal("8", await BusId());

        await rest.SetConfigItemAsync("Network Settings", "Host Name", "my c64+u");
        Assert.Equal("my c64+u", (await rest.GetConfigItemSchemaAsync("Network Settings", "Host Name")).CurrentValue);
    }

    [Fact]
    public async Task Password_SentWhenSetAndWrongOneIsAnAuthenticationError()
    {
        using var device = StandIn.DeviceRest(password: "secret");

        var wrong = await Assert.ThrowsAsync<C64UApiException>(() => StandIn.RestClient(device.Settings(password: "guess")).GetVersionAsync());
        Assert.Equal(403, wrong.StatusCode);
        Assert.Contains("Authentication", wrong.Message);

        Assert.NotNull((await StandIn.RestClient(device.Settings(password: "secret")).GetVersionAsync()).Version);
    }

    [Fact]
    public async Task MissingHost_IsInvalidOperation()
    {
        // With no settings.json at this path, the settings are defaults with an empty Host, and
        // the client must throw InvalidOperationException.
        var settings = new SettingsService(Path.Combine(Path.GetTempPath(), "c64u-no-settings", "settings.json"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => StandIn.RestClient(settings).GetInfoAsync());
    }
}

public class RestClientCountingTests
{
    [Fact]
    public async Task RichCategory_CountsEachRequestOnce()
    {
        using var device = StandIn.DeviceRest();
        var rest = StandIn.RestClient(device.Settings());
        var counters = new NetworkCallCounter();
        // Counters is process-wide, so it is cleared in finally to keep other tests from counting
        // into this counter.
        SessionTelemetry.Counters = counters;
        try
        {
            await rest.GetConfigCategoryRichAsync("Drive A Settings");
        }
        finally
        {
            SessionTelemetry.Counters = null;
        }
        Assert.Equal(1 + 3, counters.NetworkCalls);
    }

    private sealed class NetworkCallCounter : ISessionCounters
    {
        public int NetworkCalls;
        /// <summary>
        /// Only network calls are counted, with Interlocked so that increments from other threads
        /// are not lost.
        /// </summary>
        public void OnUltimateNetworkCall() => Interlocked.Increment(ref NetworkCalls);
        public void OnCbmFileOpened(string path) { }
        public void OnDiskImageOpened(string path) { }
        public void OnC64uFileLaunched() { }
        public void OnC64uDiskMounted() { }
        public void OnDiskImageEdited() { }
        public void OnFileTransferred() { }
        public void OnDiskFormatCreated(string format) { }
        public void OnDirArtPreviewPrompt(bool accepted) { }
        public void Count(string featureKey, int by = 1) { }
        public IDisposable Surface(string surfaceKey) => throw new NotSupportedException();
    }
}
