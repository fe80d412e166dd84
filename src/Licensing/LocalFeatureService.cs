#nullable enable
namespace C64UManager.Core.Licensing;

/// <summary>
/// Derives the active feature set from <see cref="IAccountService"/>, entirely locally.
///
/// Mapping:
/// <list type="bullet">
/// <item>Every signed-in user gets the BAM visualiser and the PETSCII editor.</item>
/// <item>An <b>active trial</b> (no paid tier yet) or a <b>paid tier</b> (entry, standard, pro) unlocks the deep
/// C64 Ultimate integration (idle-skip, network toggles), the dirart clipboard and priority support.</item>
/// <item>Standard and pro additionally get settings cloud sync.</item>
/// </list>
/// </summary>
public sealed class LocalFeatureService : IFeatureService, IDisposable
{
    private readonly IAccountService _accounts;
    private HashSet<string> _features = new(StringComparer.Ordinal);

    public LocalFeatureService(IAccountService accounts)
    {
        _accounts = accounts;
        // Subscribed before the first Refresh, so the set is already populated when construction
        // returns; Dispose must run to drop this subscription.
        _accounts.StateChanged += Refresh;
        Refresh();
    }

    public bool HasFeature(string feature) => _features.Contains(feature);
    public IReadOnlySet<string> ActiveFeatures => _features;
    public event Action? Changed;

    private void Refresh()
    {
        // A new set is built on each refresh rather than cleared in place, so a caller still
        // holding the old ActiveFeatures set never sees it change partway through.
        _features = new HashSet<string>(StringComparer.Ordinal);
        var paid = _accounts.PaidTier;
        // A trial counts only while no paid tier is present, so a paid account with trial days
        // left is judged by its tier alone.
        bool trialOnly = paid is null && _accounts.TrialDaysRemaining > 0;

        // Any signed-in user gets the BAM visualiser and the PETSCII editor.
        _features.Add("bam_visualisation");
        _features.Add("petscii_editor");

        // Any other paid tier string, or a trial with no days left, gets only the two base
        // features.
        bool committed = trialOnly || paid is "entry" or "standard" or "pro";
        if (committed)
        {
            _features.Add("unlimited_session");       // Ultimate64Idle skip
            _features.Add("ultimate64_network");      // Ethernet/WiFi = start/stop
            _features.Add("dirart_clipboard");
            _features.Add("priority_support");
        }

        if (paid is "standard" or "pro")
        {
            // Standard+ only — never on a trial.
            _features.Add("cloud_sync_settings");
        }
        // Raised after every refresh, even when the feature set is unchanged.
        Changed?.Invoke();
    }

    public void Dispose() => _accounts.StateChanged -= Refresh;
}
