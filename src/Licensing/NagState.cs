namespace C64UManager.Core.Licensing;

/// <summary>
/// User-visible licensing state derived by
/// <see cref="IAccountService.ComputeNagState"/>.
/// </summary>
public enum NagState
{
    /// <summary>
    /// Anonymous means no account; Paid overrides any trial state.
    /// </summary>
    Anonymous,
    TrialActive,
    TrialExpired,
    Paid,
}
