namespace C64UManager.Core.Licensing;

/// <summary>
/// IFeatureService backed by ServerAccountService.CurrentFeatures, which
/// comes from the most recent login or refresh, the offline lease, or the
/// free baseline.
///
/// Subscribes to ServerAccountService.StateChanged instead of polling so
/// it flips the moment the user logs in / out / upgrades without any
/// background timer.
/// </summary>
public sealed class ServerFeatureService : IFeatureService, IDisposable
{
    private readonly ServerAccountService _accounts;
    /// <summary>
    /// Ordinal comparison makes feature names case-sensitive.
    /// </summary>
    private HashSet<string> _features = new(StringComparer.Ordinal);

    public ServerFeatureService(ServerAccountService accounts)
    {
        _accounts = accounts;
        // Subscribing before the first Refresh means a state change during construction is still
        // caught.
        _accounts.StateChanged += Refresh;
        Refresh();
    }

    public bool HasFeature(string feature) => _features.Contains(feature);

    public IReadOnlySet<string> ActiveFeatures => _features;

    public event Action? Changed;

    private void Refresh()
    {
        // A whole new set is swapped in rather than mutated, so readers never see a half-built
        // set.
        _features = new HashSet<string>(_accounts.CurrentFeatures, StringComparer.Ordinal);
        Changed?.Invoke();
    }

    public void Dispose()
    {
        // Without this unsubscribe, the account service would keep this instance alive and keep
        // refreshing it.
        _accounts.StateChanged -= Refresh;
    }
}
