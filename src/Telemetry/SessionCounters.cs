namespace C64UManager.Core.Telemetry;

/// <summary>Near-zero-cost session counters.</summary>
public interface ISessionCounters
{
    /// <summary>
    /// Implementations must stay cheap because these are called on hot UI paths.
    /// </summary>
    void OnCbmFileOpened(string path);
    void OnDiskImageOpened(string path);
    void OnC64uFileLaunched();
    /// <summary>
    /// Counts a mount on the device, apart from local disk image opens.
    /// </summary>
    void OnC64uDiskMounted();
    void OnDiskImageEdited();
    void OnFileTransferred();
    void OnDiskFormatCreated(string format);
    /// <summary>
    /// Called once for each request made to the device's network interfaces.
    /// </summary>
    void OnUltimateNetworkCall();
    /// <summary>
    /// accepted records whether the user took the dir-art preview offer.
    /// </summary>
    void OnDirArtPreviewPrompt(bool accepted);

    /// <summary>General-purpose increment for activity-flag keys that don't warrant a
    /// dedicated overload (e.g. file.copy / file.move / find.recursive.run).</summary>
    void Count(string featureKey, int by = 1);

    /// <summary>Latches <paramref name="surfaceKey" /> into the session's surface set
    /// and returns an <see cref="IDisposable" /> whose Dispose records the elapsed
    /// duration. Use around the work being timed.</summary>
    IDisposable Surface(string surfaceKey);
}

/// <summary>String constants for the activity-flag key vocabulary passed to
/// <see cref="ISessionCounters.Count(string, int)"/>, so a typo produces a
/// compile error instead of a silent usage-flag miss.</summary>
public static class FeatureKeys
{
    // Viewer
    public const string ViewerHexOpen = "viewer.hex.open";
    /// <summary>
    /// Keys are dot-separated lower-case paths; a changed value is counted as a different feature.
    /// </summary>
    public const string ViewerBasicOpen = "viewer.basic.open";
    public const string ViewerSidOpen = "viewer.sid.open";
    public const string ViewerCrtOpen = "viewer.crt.open";
    public const string ViewerPetsciiOpen = "viewer.petscii.open";
    public const string ViewerDocumentOpen = "viewer.document.open";

    // File
    public const string FileCopy = "file.copy";
    public const string FileMove = "file.move";
    public const string FileRename = "file.rename";
    public const string FileDelete = "file.delete";
    public const string FileUndo = "file.undo";
    public const string FileNewFolder = "file.new.folder";
    public const string FileNewFile = "file.new.file";
    public const string FileDuplicate = "file.duplicate";
    public const string FileDragDrop = "file.drag-drop";

    // Find
    public const string FindRecursiveRun = "find.recursive.run";

    // Emulator launch
    public const string EmulatorLaunchViceX64sc = "emulator.launch.vice-x64sc";
    /// <summary>
    /// One key per emulator target so launches can be told apart; unlisted targets use
    /// EmulatorLaunchOther.
    /// </summary>
    public const string EmulatorLaunchViceVsid = "emulator.launch.vice-vsid";
    public const string EmulatorLaunchViceX128 = "emulator.launch.vice-x128";
    public const string EmulatorLaunchDenise = "emulator.launch.denise";
    public const string EmulatorLaunchHoxs64 = "emulator.launch.hoxs64";
    public const string EmulatorLaunchCcs64 = "emulator.launch.ccs64";
    public const string EmulatorLaunchRetroarchVice = "emulator.launch.retroarch-vice";
    public const string EmulatorLaunchOther = "emulator.launch.other";

    // Archive
    public const string ArchiveOpenZip = "archive.open.zip";
    /// <summary>
    /// One key per archive format opened; the value names the format, for example 7z for SevenZip.
    /// </summary>
    public const string ArchiveOpenRar = "archive.open.rar";
    public const string ArchiveOpenSevenZip = "archive.open.7z";
    public const string ArchiveOpenLha = "archive.open.lha";
    public const string ArchiveOpenArc = "archive.open.arc";
    public const string ArchiveOpenGzip = "archive.open.gzip";
    public const string ArchiveOpenT64 = "archive.open.t64";
    public const string ArchiveOpenLnx = "archive.open.lnx";
    public const string ArchiveOpenRp9 = "archive.open.rp9";
    public const string ArchiveOpenSda = "archive.open.sda";
    public const string ArchiveOpenSfx = "archive.open.sfx";

    // DirArt
    public const string DirArtToolStroke = "dirart.tool.stroke";
    /// <summary>
    /// Apply writes dir-art onto a disk; capture reads it from one.
    /// </summary>
    public const string DirArtApplyDisk = "dirart.apply.disk";
    public const string DirArtCaptureDisk = "dirart.capture.disk";

    // C64U Machine
    public const string C64uMachineReset = "c64u.machine.reset";
    /// <summary>
    /// One key per MachineCommand value.
    /// </summary>
    public const string C64uMachineReboot = "c64u.machine.reboot";
    public const string C64uMachinePowerOff = "c64u.machine.poweroff";

    // C64U Config
    public const string C64uConfigSave = "c64u.config.save";

    // Settings tabs — one key per tab.
    public const string SettingsTabAccount = "settings.tab.account";
    /// <summary>
    /// The value suffix is the tab's name in lower case with hyphens.
    /// </summary>
    public const string SettingsTabConnection = "settings.tab.connection";
    public const string SettingsTabInterface = "settings.tab.interface";
    public const string SettingsTabFileHandling = "settings.tab.file-handling";
    public const string SettingsTabEmulators = "settings.tab.emulators";
    public const string SettingsTabCaching = "settings.tab.caching";
    public const string SettingsTabFolders = "settings.tab.folders";
    public const string SettingsTabWarnings = "settings.tab.warnings";
    public const string SettingsTabOther = "settings.tab.other";
}
