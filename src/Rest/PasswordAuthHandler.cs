using C64UManager.Core.Settings;

namespace C64UManager.Core.Rest;

/// <summary>
/// Injects the current <c>X-Password</c> header on every request built from this handler's
/// pipeline. The password is read fresh per request from <see cref="SettingsService.Current"/>
/// so it stays correct when the user edits settings mid-session without the operator having
/// to recreate the <c>HttpClient</c>. An empty password omits the header entirely.
/// </summary>
public sealed class PasswordAuthHandler : DelegatingHandler
{
    private readonly SettingsService _settings;

    public PasswordAuthHandler(SettingsService settings)
    {
        _settings = settings;
    }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Read per call, not cached, so settings edits apply to the next request without
        // rebuilding the client.
        string password = _settings.Current.Device.RestPassword;
        if (!string.IsNullOrEmpty(password))
        {
            // Remove before Add so a header already set on a retried or reused request is
            // replaced, not duplicated.
            request.Headers.Remove("X-Password");
            request.Headers.Add("X-Password", password);
        }
        return base.SendAsync(request, ct);
    }
}
