namespace C64UManager.Core.Launch;

/// <summary>
/// How a launched emulator handles the requested media.
/// </summary>
public enum EmulatorLaunchAction
{
    /// <summary>
    /// Boot the machine with the requested media or program loaded and started.
    /// </summary>
    AutoStart,

    /// <summary>
    /// Attach the media without starting it.
    /// </summary>
    AttachOnly,
}

/// <summary>Kind of media handed to an emulator.</summary>
public enum EmulatorLaunchKind
{
    /// <summary>
    /// Media kinds map onto target verbs: disks and tapes are inserted or attached, programs and
    /// cartridges run, tunes play.
    /// </summary>
    Disk,
    Prg,
    Crt,
    Tape,
    Sid,
}

/// <summary>Verb an emulator target offers for a media kind.</summary>
public enum EmulatorTargetVerb
{
    /// <summary>
    /// Disabled means the target offers no action for that media kind, so callers must not launch
    /// with it.
    /// </summary>
    Disabled,
    Run,
    Attach,
    Insert,
    Play,
}

/// <summary>How a program reaches the machine.</summary>
public enum LaunchMechanism
{
    /// <summary>
    /// Inject writes the program into memory directly; MountA and MountB reach it through a mounted
    /// drive.
    /// </summary>
    Inject,
    MountA,
    MountB,
}

/// <summary>What happens after the program has been loaded.</summary>
public enum LaunchPostAction
{
    LoadOnly,
    Run,
}

/// <summary>Reset performed before launching.</summary>
public enum LaunchPreReset
{
    /// <summary>
    /// RebootUltimate restarts the whole device, which takes longer than a machine hard reset.
    /// </summary>
    None,
    HardReset,
    RebootUltimate,
}
