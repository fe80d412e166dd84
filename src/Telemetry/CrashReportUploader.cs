using C64UManager.Core.Licensing;

namespace C64UManager.Core.Telemetry;

/// <summary>
/// Drains the durable crash queue, adding this install's device id at upload time
/// when the queued report carries none.
///
/// Two guarantees:
///   - HTTP failures leave the file queued (offline must not drop telemetry);
///   - permanent 400/413 rejections are dropped so a poisoned file cannot
///     re-send on every attempt.
/// </summary>
public sealed class CrashReportUploader
{
    private readonly ILicenseApiClient _api;
    private readonly ServerAccountService _accounts;
    private readonly DeviceIdProvider _deviceIds;

    public CrashReportUploader(ILicenseApiClient api, ServerAccountService accounts,
        DeviceIdProvider deviceIds)
    {
        _api = api;
        _accounts = accounts;
        _deviceIds = deviceIds;
    }

    /// <summary>
    /// Sends every queued crash. Failures while sending leave the remaining
    /// reports queued for a later attempt.
    /// </summary>
    public async Task FlushPendingAsync(CancellationToken ct = default)
    {
        var pending = CrashReportStore.ReadPending();
        if (pending.Count == 0) return;

        // Id and token are fetched once per flush and reused for every report in this pass.
        string? deviceId = SafeDeviceId();
        string? token = await SafeTokenAsync(ct).ConfigureAwait(false);

        foreach (var (path, draft) in pending)
        {
            // Cancellation between reports leaves the unsent ones on disk for the next flush.
            if (ct.IsCancellationRequested) return;

            // A queued report without a device id gets this install's id at upload time.
            CrashReportPayload outbound = draft.DeviceId == null && deviceId != null
                ? draft with { DeviceId = deviceId }
                : draft;
            try
            {
                await _api.SubmitCrashReportAsync(token, outbound, ct).ConfigureAwait(false);
                // The file is deleted only after the submit call returns without throwing.
                CrashReportStore.Delete(path);
            }
            catch (LicenseApiException ex) when (ex.StatusCode is 400 or 413)
            {
                // The server will never accept this report as written -- drop it
                // rather than retry forever.
                CrashReportStore.Delete(path);
            }
            catch
            {
                // Network/transient HTTP failure: leave it queued.
                return;
            }
        }
    }

    private async Task<string?> SafeTokenAsync(CancellationToken ct)
    {
        // A null token makes the submit anonymous instead of skipping the upload.
        try { return await _accounts.GetAccessTokenAsync(ct).ConfigureAwait(false); }
        catch { return null; }   // anonymous upload is allowed
    }

    private string? SafeDeviceId()
    {
        try { return _deviceIds.GetOrCreate(); }
        catch { return null; }   // identity is best-effort; never block an upload
    }
}
