namespace C64UManager.Core.Licensing;

/// <summary>Tier identifiers used by both the client (LicenseSettings.Tier) and the license backend.</summary>
public static class LicenseTiers
{
    public const string Free = "free";
    public const string Entry = "entry";
    public const string Standard = "standard";
    public const string Pro = "pro";

    /// <summary>Beta tier identifier.</summary>
    public const string Beta = "beta";

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so "Pro" or "PRO" is not recognized as a tier.
    /// </summary>
    public static bool IsKnown(string tier) => tier == Free || tier == Entry || tier == Standard || tier == Pro || tier == Beta;
}

/// <summary>Stable identifiers for licensing features.</summary>
public static class LicenseFeatures
{
    public const string UnlimitedSession = "unlimited_session";
    public const string Ultimate64Network = "ultimate64_network";
    public const string BamVisualisation = "bam_visualisation";
    public const string PetsciiEditor = "petscii_editor";
    public const string DirArtClipboard = "dirart_clipboard";
    public const string PrioritySupport = "priority_support";
    public const string CloudSyncSettings = "cloud_sync_settings";

    /// <summary>The free-tier baseline of features.</summary>
    public static readonly IReadOnlyList<string> FreeBaseline = new[]
    {
        BamVisualisation,
        PetsciiEditor,
    };
}
