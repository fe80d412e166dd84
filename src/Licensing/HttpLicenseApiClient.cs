/*
 * Wraps each license-server endpoint as a method that builds a request with a camelCase JSON body
 * or none, and adds a Bearer token when one is given. Every request goes out through SendRawAsync,
 * which turns transport failures into a LicenseApiException with status 0. EnsureSuccessAsync
 * turns any non-2xx reply into a LicenseApiException carrying the status, the raw body and the
 * body's "error" field. Authenticated GETs return null on 401 instead of throwing.
 * CheckHealthAsync and GetLatestVersionAsync swallow every failure. All paths are relative, so the
 * injected HttpClient needs a BaseAddress.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace C64UManager.Core.Licensing;

/// <summary>
/// Talks JSON to the license server. A named HttpClient ("license-api")
/// supplies the base URL + timeout, so tests can swap the handler. Errors always
/// carry the server's HTTP status + body so the UI can show the actual reason.
/// </summary>
public sealed class HttpLicenseApiClient : ILicenseApiClient
{
    public const string HttpClientName = "license-api";

    // The server uses camelCase DTOs. Serialize everything camelCase for consistency.
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly HttpClient _http;

    /// <summary>
    /// The client is stored as given and is not disposed by this class.
    /// </summary>
    public HttpLicenseApiClient(HttpClient http) => _http = http;

    /// <summary>
    /// The /api/auth calls pass a null access token, so no Authorization header is sent. The
    /// /api/me, /api/sessions and /api/crashes calls pass the caller's token as Bearer.
    /// </summary>
    public Task<SignupResult?> SignupAsync(string email, string password, CancellationToken ct = default)
        => PostAsync<SignupBody, SignupResult>("/api/auth/signup", new SignupBody(email, password), null, ct);

    public Task<LoginResult?> LoginAsync(LoginPayload payload, CancellationToken ct = default)
        => PostAsync<LoginPayload, LoginResult>("/api/auth/login", payload, null, ct);

    /// <summary>
    /// The refresh reply is read into the same LoginResult type as the login reply.
    /// </summary>
    public Task<LoginResult?> RefreshAsync(string refreshToken, CancellationToken ct = default)
        => PostAsync<RefreshBody, LoginResult>("/api/auth/refresh", new RefreshBody(refreshToken), null, ct);

    public Task LogoutAsync(string refreshToken, bool releaseSlot, CancellationToken ct = default)
        => PostAsync<LogoutBody>("/api/auth/logout", new LogoutBody(refreshToken, releaseSlot), null, ct);

    public Task<ConfirmResult?> ConfirmEmailAsync(string token, CancellationToken ct = default)
        => PostAsync<ConfirmBody, ConfirmResult>("/api/auth/confirm", new ConfirmBody(token), null, ct);

    public Task ResendConfirmAsync(string email, CancellationToken ct = default)
        => PostAsync<EmailBody>("/api/auth/resend-confirm", new EmailBody(email), null, ct);

    public Task ForgotPasswordAsync(string email, CancellationToken ct = default)
        => PostAsync<EmailBody>("/api/auth/forgot-password", new EmailBody(email), null, ct);

    public Task ResetPasswordAsync(string token, string newPassword, CancellationToken ct = default)
        => PostAsync<ResetPasswordBody>("/api/auth/reset-password", new ResetPasswordBody(token, newPassword), null, ct);

    /// <summary>
    /// The access token travels only in the header; the body carries just the current and new
    /// passwords.
    /// </summary>
    public Task ChangePasswordAsync(string accessToken, string currentPassword, string newPassword, CancellationToken ct = default)
        => PostAsync<ChangePasswordBody>("/api/me/change-password", new ChangePasswordBody(currentPassword, newPassword), accessToken, ct);

    public Task<ChangeEmailResult?> ChangeEmailAsync(string accessToken, string newEmail, CancellationToken ct = default)
        => PostAsync<ChangeEmailBody, ChangeEmailResult>("/api/me/change-email", new ChangeEmailBody(newEmail), accessToken, ct);

    /// <summary>
    /// A 401 becomes null here rather than an exception, but any other non-2xx status still throws
    /// through EnsureSuccessAsync. A 2xx body that is the JSON literal null also yields null.
    /// </summary>
    public async Task<MeResult?> GetMeAsync(string accessToken, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "/api/me");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var resp = await SendRawAsync(req, ct).ConfigureAwait(false);
        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized) return null;
        await EnsureSuccessAsync(resp, ct).ConfigureAwait(false);
        return await resp.Content.ReadFromJsonAsync<MeResult>(JsonOpts, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Same 401-to-null handling as GetMeAsync.
    /// </summary>
    public async Task<SlotsResult?> GetSlotsAsync(string accessToken, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "/api/me/slots");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var resp = await SendRawAsync(req, ct).ConfigureAwait(false);
        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized) return null;
        await EnsureSuccessAsync(resp, ct).ConfigureAwait(false);
        return await resp.Content.ReadFromJsonAsync<SlotsResult>(JsonOpts, ct).ConfigureAwait(false);
    }

    public Task ReleaseSlotAsync(string accessToken, string hardwareHash, CancellationToken ct = default)
        => PostAsync<HardwareHashBody>("/api/me/slots/release", new HardwareHashBody(hardwareHash), accessToken, ct);

    /// <summary>
    /// The hash is escaped as one path segment, so "a/b" becomes "a%2Fb" and cannot change the
    /// route. PATCH goes straight to SendBodyAsync because the PostAsync helpers always use POST.
    /// </summary>
    public Task RenameSlotAsync(string accessToken, string hardwareHash, string deviceName, CancellationToken ct = default)
        => SendBodyAsync(HttpMethod.Patch, "/api/me/slots/" + Uri.EscapeDataString(hardwareHash),
                         new DeviceNameBody(deviceName), accessToken, ct);

    /// <summary>
    /// Platform may be null, and WhenWritingNull in JsonOpts then leaves that field out of the body
    /// instead of sending null.
    /// </summary>
    public Task<LoginResult?> RegisterDeviceAsync(string accessToken, string hardwareHash, string deviceName, string? platform, CancellationToken ct = default)
        => PostAsync<RegisterDeviceBody, LoginResult>("/api/me/devices", new RegisterDeviceBody(hardwareHash, deviceName, platform), accessToken, ct);

    public Task RedeemVoucherAsync(string accessToken, string code, CancellationToken ct = default)
        => PostAsync<VoucherCodeBody>("/api/me/voucher/redeem", new VoucherCodeBody(code), accessToken, ct);

    public Task<CheckoutResult?> CreateCheckoutAsync(string accessToken, string tierKey, CancellationToken ct = default)
        => PostAsync<CheckoutBody, CheckoutResult>("/api/me/checkout", new CheckoutBody(tierKey), accessToken, ct);

    /// <summary>
    /// Same 401-to-null handling as GetMeAsync.
    /// </summary>
    public async Task<UpgradeOptions?> GetUpgradeOptionsAsync(string accessToken, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "/api/me/upgrade-options");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var resp = await SendRawAsync(req, ct).ConfigureAwait(false);
        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized) return null;
        await EnsureSuccessAsync(resp, ct).ConfigureAwait(false);
        return await resp.Content.ReadFromJsonAsync<UpgradeOptions>(JsonOpts, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Same 401-to-null handling as GetMeAsync.
    /// </summary>
    public async Task<MyVouchersResult?> GetMyVouchersAsync(string accessToken, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "/api/me/vouchers");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var resp = await SendRawAsync(req, ct).ConfigureAwait(false);
        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized) return null;
        await EnsureSuccessAsync(resp, ct).ConfigureAwait(false);
        return await resp.Content.ReadFromJsonAsync<MyVouchersResult>(JsonOpts, ct).ConfigureAwait(false);
    }

    public Task SessionStartAsync(string accessToken, string sessionId, string deviceId, string clientVersion, string os, string platform, CancellationToken ct = default)
        => PostAsync<SessionStartBody>("/api/sessions/start",
            new SessionStartBody(sessionId, deviceId, clientVersion, os, platform), accessToken, ct);

    /// <summary>
    /// Heartbeat and end send the same stats and elapsed seconds. End additionally carries the
    /// termination reason.
    /// </summary>
    public Task SessionEndAsync(string accessToken, string sessionId, string deviceId, string terminationReason, SessionStatsPayload stats, long elapsedSeconds, CancellationToken ct = default)
        => PostAsync<SessionEndBody>("/api/sessions/end",
            new SessionEndBody(sessionId, deviceId, terminationReason, stats, elapsedSeconds), accessToken, ct);

    public Task SessionHeartbeatAsync(string accessToken, string sessionId, string deviceId, SessionStatsPayload stats, long elapsedSeconds, CancellationToken ct = default)
        => PostAsync<SessionHeartbeatBody>("/api/sessions/heartbeat",
            new SessionHeartbeatBody(sessionId, deviceId, stats, elapsedSeconds), accessToken, ct);

    /// <summary>
    /// Each CrashReportPayload field is copied into CrashReportBody by position, so the JSON shape
    /// follows CrashReportBody's property names. Reordering either record's parameters would
    /// silently mismatch fields of the same type.
    /// </summary>
    public Task SubmitCrashReportAsync(string accessToken, CrashReportPayload report, CancellationToken ct = default)
        => PostAsync<CrashReportBody>("/api/crashes", new CrashReportBody(
            report.ReportId, report.OccurredAtUtc, report.ExceptionType, report.Message,
            report.StackTrace, report.Source, report.ClientVersion, report.Os, report.Platform,
            report.DeviceId, report.Detail), accessToken, ct);

    /// <summary>
    /// The body is read for any status, 5xx included. The inner catch keeps an unparseable body
    /// from turning a reachable server into a failure. The outer catch maps transport errors,
    /// cancellation and anything else to an unhealthy result, so this method does not throw.
    /// </summary>
    public async Task<ServerHealth> CheckHealthAsync(CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, "/api/health");
            using var resp = await SendRawAsync(req, ct).ConfigureAwait(false);
            string? version = null, environment = null;
            try
            {
                var body = await resp.Content.ReadFromJsonAsync<HealthBody>(JsonOpts, ct).ConfigureAwait(false);
                version = body?.Version;
                environment = body?.Environment;
            }
            catch { /* non-JSON response is fine */ }
            // Healthy means a 2xx status. Version and environment stay null when the body lacked
            // them or could not be parsed.
            return new ServerHealth(resp.IsSuccessStatusCode, version, environment);
        }
        catch
        {
            return new ServerHealth(false, null, null);
        }
    }

    /// <summary>
    /// A non-2xx status, a network error, cancellation or a malformed body all end as null, so
    /// callers cannot tell "no update info" from "server unreachable".
    /// </summary>
    public async Task<LatestVersionInfo?> GetLatestVersionAsync(CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, "/api/public/latest-version");
            using var resp = await SendRawAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadFromJsonAsync<LatestVersionInfo>(JsonOpts, ct).ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Fire a POST with a JSON body and discard the response body — used by the calls
    /// whose response needs no parsing.
    /// </summary>
    private Task PostAsync<TReq>(string path, TReq body, string? accessToken, CancellationToken ct)
        => SendBodyAsync(HttpMethod.Post, path, body, accessToken, ct);

    /// <summary>
    /// Fire a request with a JSON body, discard the response body, throw on non-2xx —
    /// used by the write-only calls (release/rename slot).
    /// </summary>
    private async Task SendBodyAsync<TReq>(HttpMethod method, string path, TReq body, string? accessToken, CancellationToken ct)
    {
        // JsonContent.Create serializes the body with JsonOpts and marks it application/json. The
        // response body is read only on failure, inside EnsureSuccessAsync.
        using var req = new HttpRequestMessage(method, path) { Content = JsonContent.Create(body, options: JsonOpts) };
        if (accessToken is not null)
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var resp = await SendRawAsync(req, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(resp, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike the GET methods, a 401 here throws. A 2xx reply returns null only when its body is
    /// the JSON literal null. An empty or invalid body makes ReadFromJsonAsync throw a
    /// JsonException that is not wrapped in LicenseApiException.
    /// </summary>
    private async Task<TResp?> PostAsync<TReq, TResp>(string path, TReq body, string? accessToken, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body, options: JsonOpts) };
        if (accessToken is not null)
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        using var resp = await SendRawAsync(req, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(resp, ct).ConfigureAwait(false);
        return await resp.Content.ReadFromJsonAsync<TResp>(JsonOpts, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends and turns transport failures (DNS, connection refused, timeout) into a
    /// <see cref="LicenseApiException"/> with status 0, so callers handle one exception
    /// type whether the server answered or not. Cancellation ("dialog closed") still
    /// propagates untouched. Callers must dispose the returned response.
    /// </summary>
    private async Task<HttpResponseMessage> SendRawAsync(HttpRequestMessage req, CancellationToken ct)
    {
        try
        {
            // With the default completion option, SendAsync buffers the whole response body before
            // returning.
            return await _http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Rethrown only when the caller's own token fired; the exception filter leaves the
            // original stack intact.
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            // Reached for HttpRequestException and for an OperationCanceledException the caller
            // did not request, which is how HttpClient reports its own Timeout. Status 0 and code
            // "network" set these apart from real server replies. Any other exception type passes
            // through unchanged.
            throw new LicenseApiException(0, "network", null,
                "Could not reach the License API: " + ex.Message);
        }
    }

    /// <summary>
    /// The error body is read as text first so it can be both parsed and kept verbatim. For
    /// example, a 409 with {"error":"taken"} throws status 409, code "taken", and the message
    /// "License API returned 409 Conflict (taken).".
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        if (resp.IsSuccessStatusCode) return;

        var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        string? code = null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            // If the root is not an object or "error" is not a string, the call throws and the
            // catch leaves code null. The error is still reported with the raw body.
            if (doc.RootElement.TryGetProperty("error", out var e)) code = e.GetString();
        }
        catch { /* non-JSON error body */ }

        // A null ReasonPhrase prints as empty text, giving for example "License API returned 500
        // ." with no code suffix.
        throw new LicenseApiException((int)resp.StatusCode, code, body,
            $"License API returned {(int)resp.StatusCode} {resp.ReasonPhrase}{(code is null ? "" : " (" + code + ")")}.");
    }

    /// <summary>
    /// Shape of the /api/health reply; only Version and Environment are copied into ServerHealth.
    /// </summary>
    private sealed record HealthBody(bool Ok, string? Mongo, string? Version, string? Environment);
}
