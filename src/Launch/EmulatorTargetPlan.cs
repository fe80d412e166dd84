/*
 * Turns a launch request into a plan of verb, file kind and emulator action, given the file's
 * kind, whether running was asked for, and what the emulator profile supports. Callers pick one of
 * three planners: a loose file, a PRG inside a disk image, or a whole disk. Label turns a plan's
 * verb into menu text. Any case that has no plan returns the shared Disabled value.
 */
namespace C64UManager.Core.Launch;

public sealed record EmulatorTargetPlan(EmulatorTargetVerb Verb, EmulatorLaunchKind Kind, EmulatorLaunchAction Action)
{
    /// <summary>
    /// IsDisabled checks only Verb, so the Kind and Action given here are never consulted by it.
    /// </summary>
    public static readonly EmulatorTargetPlan Disabled = new(EmulatorTargetVerb.Disabled, EmulatorLaunchKind.Prg, EmulatorLaunchAction.AutoStart);
    public bool IsDisabled => Verb == EmulatorTargetVerb.Disabled;
}

public static class EmulatorTargetPlanner
{
    public static EmulatorTargetPlan PlanLooseFile(string extension, bool run, bool altForced, EmulatorProfile profile)
    {
        var kind = EmulatorFileKinds.FromExtension(extension);
        // An extension that EmulatorFileKinds does not recognise yields no plan at all.
        if (kind is null) return EmulatorTargetPlan.Disabled;
        switch (kind.Value)
        {
            case EmulatorLaunchKind.Disk:
            case EmulatorLaunchKind.Tape:
                if (run) return new(EmulatorTargetVerb.Run, kind.Value, EmulatorLaunchAction.AutoStart);
                // When not running, a disk or tape can only be attached if the profile supports
                // attach-only for that kind; otherwise nothing is offered.
                return profile.SupportsAttachOnly(kind.Value)
                    ? new EmulatorTargetPlan(EmulatorTargetVerb.Attach, kind.Value, EmulatorLaunchAction.AttachOnly)
                    : EmulatorTargetPlan.Disabled;
            case EmulatorLaunchKind.Prg:
                // A PRG is disabled only when run is false and altForced is true; with run=false
                // and altForced=false it still plans Run/Prg/AutoStart.
                if (!run && altForced) return EmulatorTargetPlan.Disabled;
                return new(EmulatorTargetVerb.Run, EmulatorLaunchKind.Prg, EmulatorLaunchAction.AutoStart);
            case EmulatorLaunchKind.Crt:
                return new(EmulatorTargetVerb.Insert, EmulatorLaunchKind.Crt, EmulatorLaunchAction.AutoStart);
            case EmulatorLaunchKind.Sid:
                return new(EmulatorTargetVerb.Play, EmulatorLaunchKind.Sid, EmulatorLaunchAction.AutoStart);
            default:
                return EmulatorTargetPlan.Disabled;
        }
    }

    public static EmulatorTargetPlan PlanInImagePrg(bool run, EmulatorProfile profile)
    {
        if (run) return new(EmulatorTargetVerb.Run, EmulatorLaunchKind.Prg, EmulatorLaunchAction.AutoStart);
        // When not running, a PRG inside an image attaches the whole image, so the plan's kind is
        // Disk rather than Prg.
        return profile.SupportsAttachOnly(EmulatorLaunchKind.Disk)
            ? new EmulatorTargetPlan(EmulatorTargetVerb.Attach, EmulatorLaunchKind.Disk, EmulatorLaunchAction.AttachOnly)
            : EmulatorTargetPlan.Disabled;
    }

    public static EmulatorTargetPlan PlanDiskAsWhole(bool run, EmulatorProfile profile)
    {
        if (run) return new(EmulatorTargetVerb.Run, EmulatorLaunchKind.Disk, EmulatorLaunchAction.AutoStart);
        return profile.SupportsAttachOnly(EmulatorLaunchKind.Disk)
            ? new EmulatorTargetPlan(EmulatorTargetVerb.Attach, EmulatorLaunchKind.Disk, EmulatorLaunchAction.AttachOnly)
            : EmulatorTargetPlan.Disabled;
    }

    /// <summary>
    /// Disabled, or any other verb, falls through to a dash with no profile name.
    /// </summary>
    public static string Label(EmulatorTargetPlan plan, string profileName)
        => plan.Verb switch
        {
            EmulatorTargetVerb.Run => $"Run ▸ {profileName}",
            EmulatorTargetVerb.Attach => $"Attach ▸ {profileName}",
            EmulatorTargetVerb.Insert => $"Insert ▸ {profileName}",
            EmulatorTargetVerb.Play => $"Play ▸ {profileName}",
            _ => "—",
        };
}
