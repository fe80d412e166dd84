/*
 * Groups the device launch mechanism, what happens after loading, and any reset before it into one
 * value, with three ready-made run presets that skip the pre-reset.
 */
namespace C64UManager.Core.Launch;

/// <summary>Describes how a file launch should be performed on the device.</summary>
public sealed record FileLaunchOptions(
    LaunchMechanism Mechanism,
    LaunchPostAction PostAction,
    LaunchPreReset PreReset)
{
    public static FileLaunchOptions InjectRun = new(LaunchMechanism.Inject, LaunchPostAction.Run, LaunchPreReset.None);
    public static FileLaunchOptions MountARun = new(LaunchMechanism.MountA, LaunchPostAction.Run, LaunchPreReset.None);
    public static FileLaunchOptions MountBRun = new(LaunchMechanism.MountB, LaunchPostAction.Run, LaunchPreReset.None);
}
