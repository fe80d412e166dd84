using C64UManager.Core.Launch;

namespace C64UManager.Core.Tests.Device;

public class EmulatorLaunchTests
{
    [Fact]
    public void Launch_EmulatorReceivesThePlannedKindsArgumentList()
    {
        var dir = Directory.CreateTempSubdirectory("c64u-emu-");
        try
        {
            var exe = Path.Combine(dir.FullName, "x64sc");
            // The script keeps its content but takes the emulator's executable name inside the
            // temp folder, which is where ReadArgs looks for its output.
            File.Copy(Path.Combine(RepoRoot(), "stubs", "Emulator", "emulator.sh"), exe);
            var launcher = new EmulatorLaunchService();
            // A profile saved before its preset had a PRG template gets it back-filled.
            var profile = EmulatorPresets.FindById("DENISE")!.CreateProfile(exe);
            // Clearing the template imitates such an old profile, and the assert checks that
            // backfilling reports that it changed something.
            profile.PrgArguments = null;
            Assert.True(EmulatorPresets.BackfillHiddenTemplates(profile));

            var prg = EmulatorTargetPlanner.PlanLooseFile("prg", run: true, altForced: false, profile);
            launcher.Launch(profile, new EmulatorLaunchRequest(prg.Kind, "/games/my game.prg"));
            // The path with a space arrives as one argument, not split at the space.
            Assert.Equal(["-autostart-prg", "2", "/games/my game.prg"], ReadArgs(dir));

            var attach = EmulatorTargetPlanner.PlanDiskAsWhole(run: false, profile);
            // A run=false disk plan is turned into arguments through the profile's attach template
            // for that kind, then passed raw.
            launcher.LaunchRaw(profile, EmulatorLaunchService.BuildArgumentList(
                profile.GetAttachTemplateFor(attach.Kind)!, new EmulatorLaunchRequest(attach.Kind, "/games/disk.d64")));
            Assert.Equal(["-attach8", "/games/disk.d64"], ReadArgs(dir));

            // A quoted part with a space becomes one argument without its quotes, and
            // {image}:{entry} joins into the single argument "/games/disk.d64:GAME".
            var custom = new EmulatorProfile { Name = "Mine", ExePath = exe, Arguments = "-L \"cores/vice x64.so\" {image}:{entry}" };
            launcher.Launch(custom, new EmulatorLaunchRequest(EmulatorLaunchKind.Prg, "/games/disk.d64", "/games/disk.d64", "GAME"));
            Assert.Equal(["-L", "cores/vice x64.so", "/games/disk.d64:GAME"], ReadArgs(dir));

            custom.Arguments = "{image}";
            // Both launches must fail with EmulatorLaunchException: a template of only {image} for
            // this request, and an executable path that does not exist even with an empty argument
            // list.
            Assert.Throws<EmulatorLaunchException>(() => launcher.Launch(custom, new EmulatorLaunchRequest(EmulatorLaunchKind.Prg, "/a.prg")));
            custom.ExePath = Path.Combine(dir.FullName, "missing");
            Assert.Throws<EmulatorLaunchException>(() => launcher.LaunchRaw(custom, []));
        }
        finally
        {
            dir.Delete(recursive: true);
        }
    }

    [Fact]
    public void BasicStub_LoadsTheNameWithoutPaddingFromTheDevice()
    {
        // The expected stub holds the name GAME between quotes without the two 0xA0 bytes that
        // follow it in the input, and the drive number 9 as the character '9'.
        byte[] expected = [0x01, 0x08, 0x11, 0x08, 0x0A, 0x00, 0x93, 0x22, (byte)'G', (byte)'A', (byte)'M', (byte)'E', 0x22,
                           0x2C, (byte)'9', 0x2C, (byte)'1', 0x00, 0x00, 0x00];
        Assert.Equal(expected, BasicStubs.BuildLoadAndRunStub([.. "GAME"u8, 0xA0, 0xA0], 9));
        // A name of nothing but 0xA0 gives back the very same BootStubPrg instance (Assert.Same),
        // not just an equal copy.
        Assert.Same(BasicStubs.BootStubPrg, BasicStubs.BuildLoadAndRunStub([0xA0]));
    }

    /// <summary>The arguments the emulator stand-in wrote, once it has written them.</summary>
    private static string[] ReadArgs(DirectoryInfo dir)
    {
        var file = Path.Combine(dir.FullName, "emulator-args.txt");
        // Polls up to 200 times at 50 ms, about ten seconds, and if the file still does not exist,
        // ReadAllLines throws and the test fails.
        for (var i = 0; i < 200 && !File.Exists(file); i++) Thread.Sleep(50);
        var args = File.ReadAllLines(file);
        // Deleting the file makes the next ReadArgs wait for fresh output instead of reading this
        // launch's arguments again.
        File.Delete(file);
        return args;
    }

    private static string RepoRoot()
    {
        // Walks up from the test binaries' folder to the first folder that holds C64UManager.sln.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "C64UManager.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }
}
