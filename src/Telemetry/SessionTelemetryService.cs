using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using C64UManager.Core.Licensing;

namespace C64UManager.Core.Telemetry;

/// <summary>
/// Tracks the running session and reports its usage counters. One session per process.
///
/// <para><b>Sending</b> — a session-start call fires at launch. A heartbeat every 5 minutes carries the
/// cumulative snapshot. A final session-end call carries the closing snapshot. Each call is wrapped so
/// nothing escapes into a caller, and every failure path is swallowed.</para>
///
/// <para><b>Time</b> — an AWAKE clock: elapsed time accrues only while the machine is awake, so it freezes
/// while the machine sleeps/hibernates. Native = <c>QueryUnbiasedInterruptTime</c>;
/// <see cref="ElapsedSeconds"/> falls back to the monotonic <see cref="Stopwatch"/> off the native call.</para>
///
/// <para><b>Reported data</b> — the counters <c>CbmFilesOpened, DiskImagesOpened, C64uFilesLaunched,
/// C64uDisksMounted, DirArtPreviewAccepted, DirArtPreviewDeclined, DiskImagesEdited, FilesTransferred,
/// UltimateNetworkCalls</c>, the per-format disk creation counts, plus the feature usage maps
/// <c>featureCounts</c> &amp; <c>surfaceSeconds</c> keyed by static names (each capped at
/// <see cref="MaxKeysPerBag"/> distinct keys).</para>
/// </summary>
public sealed class SessionTelemetryService : ISessionCounters, IAsyncDisposable
{
    private const int MaxKeysPerBag = 200;
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(5);

    private readonly C64UManager.Core.Licensing.ILicenseApiClient _api;
    private readonly ServerAccountService _accounts;
    private readonly DeviceIdProvider _deviceIds;
    private readonly object _gate = new();
    private string? _sessionId;
    private string? _deviceId;
    private bool _ended;
    private CancellationTokenSource? _loopCts;
    private Task? _loopTask;

    // AWAKE clock: elapsed accrues only while awake (freezes while sleeping/hibernating).
    // Native = QueryUnbiasedInterruptTime; falls back to the monotonic Stopwatch off-Windows.
    private long? _awakeStartSeconds;

    /// <summary>
    /// Awake seconds apply only while the native clock answers and has not gone below its start;
    /// otherwise the Stopwatch total is used, so a reading never goes negative.
    /// </summary>
    private long ElapsedSeconds =>
        _awakeStartSeconds is { } start && AwakeClock.NowSeconds() is { } now && now >= start
            ? now - start
            : (long)_clock.Elapsed.TotalSeconds;

    private readonly Stopwatch _clock = new();

    // Cumulative session counters.
    private int _cbmFilesOpened;
    private int _diskImagesOpened;
    private int _c64uFilesLaunched;
    private int _c64uDisksMounted;
    private int _dirArtPreviewAccepted;
    private int _dirArtPreviewDeclined;
    private readonly ConcurrentDictionary<string, int> _diskFormatCounts = new();
    private int _diskImagesEdited;
    private int _filesTransferred;
    private int _ultimateNetworkCalls;

    /// <summary>First-open-this-session memo → the "opened" counters count UNIQUE PATHS, not
    /// browse/preview/filter re-reads of the same file.</summary>
    private readonly HashSet<string> _seenOpened = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _seenGate = new();

    /// <summary>Feature-usage map — STATIC-key counts pushed by <see cref="Count"/> (never a file name or
    /// payload). Shipped as the <c>featureCounts</c> map each beat.</summary>
    private readonly ConcurrentDictionary<string, int> _featureCounts = new(StringComparer.Ordinal);

    /// <summary>Surface-time map — accumulated foreground seconds per STATIC surface key; shipped as the
    /// <c>surfaceSeconds</c> map.</summary>
    private readonly ConcurrentDictionary<string, int> _surfaceSeconds = new(StringComparer.Ordinal);

    /// <summary>Open surface scopes. Invariant: when <see cref="_appActive"/> is true, every scope in
    /// this list is RUNNING — backgrounding NEVER apportions seconds across scopes.</summary>
    private readonly List<SurfaceScope> _openSurfaces = new();
    private readonly object _surfacesGate = new();

    /// <summary>Mirrors the LAST app-activity publish, so a <see cref="Surface"/> scope opened while the
    /// app is backgrounded starts PAUSED rather than counting its whole lifetime.</summary>
    private bool _appActive = true;

    public SessionTelemetryService(C64UManager.Core.Licensing.ILicenseApiClient api, ServerAccountService accounts, DeviceIdProvider deviceIds)
    {
        _api = api;
        _accounts = accounts;
        _deviceIds = deviceIds;
    }

    /// <summary>True only the FIRST time <paramref name="path"/> opens this session.</summary>
    private bool FirstOpen(string path)
    {
        // An empty or null path always counts as a first open, so unnamed opens are never
        // deduplicated.
        if (string.IsNullOrEmpty(path)) return true;
        lock (_seenGate) return _seenOpened.Add(path);
    }

    /// <inheritdoc cref="ISessionCounters.OnCbmFileOpened"/>
    public void OnCbmFileOpened(string path) { if (FirstOpen(path)) Interlocked.Increment(ref _cbmFilesOpened); }

    /// <inheritdoc cref="ISessionCounters.OnDiskImageOpened"/>
    public void OnDiskImageOpened(string path) { if (FirstOpen(path)) Interlocked.Increment(ref _diskImagesOpened); }

    /// <inheritdoc cref="ISessionCounters.OnC64uFileLaunched"/>
    public void OnC64uFileLaunched() => Interlocked.Increment(ref _c64uFilesLaunched);

    /// <inheritdoc cref="ISessionCounters.OnC64uDiskMounted"/>
    public void OnC64uDiskMounted() => Interlocked.Increment(ref _c64uDisksMounted);

    /// <inheritdoc cref="ISessionCounters.OnDiskImageEdited"/>
    public void OnDiskImageEdited() => Interlocked.Increment(ref _diskImagesEdited);

    /// <inheritdoc cref="ISessionCounters.OnFileTransferred"/>
    public void OnFileTransferred() => Interlocked.Increment(ref _filesTransferred);

    /// <inheritdoc cref="ISessionCounters.OnUltimateNetworkCall"/>
    public void OnUltimateNetworkCall() => Interlocked.Increment(ref _ultimateNetworkCalls);

    /// <inheritdoc cref="ISessionCounters.OnDiskFormatCreated"/>
    public void OnDiskFormatCreated(string format)
    {
        if (string.IsNullOrEmpty(format)) return;
        _diskFormatCounts.AddOrUpdate(format, 1, static (_, value) => value + 1);
    }

    /// <inheritdoc cref="ISessionCounters.OnDirArtPreviewPrompt"/>
    public void OnDirArtPreviewPrompt(bool accepted)
    {
        if (accepted) Interlocked.Increment(ref _dirArtPreviewAccepted);
        else Interlocked.Increment(ref _dirArtPreviewDeclined);
    }

    /// <inheritdoc cref="ISessionCounters.Count"/>
    public void Count(string featureKey, int by = 1)
    {
        if (string.IsNullOrEmpty(featureKey) || by == 0) return;
        AddToBag(_featureCounts, featureKey, by);
    }

    /// <inheritdoc cref="ISessionCounters.Surface"/>
    public IDisposable Surface(string surfaceKey)
    {
        // An empty key still yields a disposable scope, but it never joins the open list, never
        // starts running and so records zero seconds.
        var scope = new SurfaceScope(this, surfaceKey);
        if (!string.IsNullOrEmpty(surfaceKey))
        {
            lock (_surfacesGate)
            {
                // Taken under the same lock as SetAppActive, so a scope cannot miss a pause or
                // resume that lands between reading _appActive and joining the list.
                scope.SetRunning(_appActive); // opened while backgrounded → starts paused
                _openSurfaces.Add(scope);
            }
        }
        return scope;
    }

    /// <inheritdoc cref="ISessionCounters.SetAppActive"/> — app-level foreground/background. PAUSES
    /// (background) / RESUMES (foreground) every OPEN surface scope together, so backgrounding accrues
    /// nothing — no apportionment, no unknown bucket.
    public void SetAppActive(bool active)
    {
        lock (_surfacesGate)
        {
            // Repeated publishes of the same state return early; without this a second resume
            // would be harmless but a second pause would not change anything either, and the loop
            // is skipped.
            if (_appActive == active) return;
            _appActive = active;
            foreach (var scope in _openSurfaces) scope.SetRunning(active);
        }
    }

    private void CloseSurface(SurfaceScope scope, string surfaceKey, int seconds)
    {
        // Removed before adding the seconds, so a later SetAppActive cannot restart a scope that
        // has already closed.
        lock (_surfacesGate) _openSurfaces.Remove(scope);
        // Whole seconds only: a scope open for 2.9 seconds adds 2, and one under a second adds
        // nothing.
        if (seconds > 0) AddToBag(_surfaceSeconds, surfaceKey, seconds);
    }

    /// <summary>Adds <paramref name="by"/> to one map entry — an UNKNOWN key is DROPPED once the map holds
    /// <see cref="MaxKeysPerBag"/> distinct entries, so a pathological call site cannot blow the payload.</summary>
    private static void AddToBag(ConcurrentDictionary<string, int> bag, string key, int by)
    {
        // The check and the add are separate steps, so concurrent callers with new keys can push
        // the map slightly past the cap; existing keys always keep counting.
        if (!bag.ContainsKey(key) && bag.Count >= MaxKeysPerBag) return;
        // The update lambda captures by, so it cannot be static unlike the one in
        // OnDiskFormatCreated.
        bag.AddOrUpdate(key, by, (_, value) => value + by);
    }

    private C64UManager.Core.Licensing.SessionStatsPayload Snapshot() =>
        new(
            Interlocked.CompareExchange(ref _diskImagesOpened, 0, 0),
            Interlocked.CompareExchange(ref _diskImagesEdited, 0, 0),
            Interlocked.CompareExchange(ref _filesTransferred, 0, 0),
            new Dictionary<string, int>(_diskFormatCounts),
            0,
            Interlocked.CompareExchange(ref _ultimateNetworkCalls, 0, 0),
            Interlocked.CompareExchange(ref _cbmFilesOpened, 0, 0),
            Interlocked.CompareExchange(ref _c64uFilesLaunched, 0, 0),
            Interlocked.CompareExchange(ref _c64uDisksMounted, 0, 0),
            Interlocked.CompareExchange(ref _dirArtPreviewAccepted, 0, 0),
            Interlocked.CompareExchange(ref _dirArtPreviewDeclined, 0, 0),
            // Snapshot COPIES — the payload must never see the live maps mutate mid-beat.
            new Dictionary<string, int>(_featureCounts),
            new Dictionary<string, int>(_surfaceSeconds));

    /// <summary>Opens the session (idempotent) and starts the 5-minute heartbeat loop.</summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        lock (_gate)
        {
            if (_sessionId is not null) return;
            // The id is claimed under the lock, so only the first of two concurrent StartAsync
            // calls goes on to send session-start and start the loop.
            _sessionId = Guid.NewGuid().ToString("N");
        }

        // Captured after the session id is fixed, so a repeated StartAsync never resets the
        // baseline; if the native clock is unavailable here, ElapsedSeconds uses the Stopwatch for
        // the whole session.
        _awakeStartSeconds = AwakeClock.NowSeconds();
        _clock.Start();
        _deviceId = SafeDeviceId();
        var token = await SafeTokenAsync(ct).ConfigureAwait(false);
        try
        {
            await _api.SessionStartAsync(
                token, _sessionId!, _deviceId!, ClientVersion(), OsDescription(), Platform(), ct).ConfigureAwait(false);
        }
        catch
        {
            // Swallow — never let telemetry break startup.
        }

        lock (_gate)
        {
            // An EndAsync that came while session-start was awaited has already ended the session.
            if (_ended) return;
            _loopCts = new CancellationTokenSource();
            // The loop runs unawaited; EndAsync and DisposeAsync await it after cancelling.
            _loopTask = HeartbeatLoopAsync(_loopCts.Token);
        }
    }

    private async Task HeartbeatLoopAsync(CancellationToken ct)
    {
        try
        {
            using var timer = new PeriodicTimer(HeartbeatInterval);
            // The first beat comes one full interval after start, not immediately; cancellation
            // ends the wait with OperationCanceledException.
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                var token = await SafeTokenAsync(ct).ConfigureAwait(false);
                try
                {
                    // Each beat sends cumulative totals, not deltas, so a dropped beat loses
                    // nothing.
                    await _api.SessionHeartbeatAsync(token, _sessionId!, _deviceId!, Snapshot(), ElapsedSeconds, ct)
                        .ConfigureAwait(false);
                }
                catch
                {
                    // A failed tick is fine — the next one resends the full cumulative snapshot.
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Loop cancelled on End/Dispose.
        }
    }

    /// <summary>Stops the heartbeat loop and sends the final snapshot with
    /// <c>endReason = "user_exit"</c>. Idempotent.</summary>
    public async Task EndAsync(CancellationToken ct = default)
    {
        string? sessionId;
        lock (_gate)
        {
            // Ending requires a started session and runs once; a second call or one before
            // StartAsync returns without sending anything.
            if (_sessionId is null || _ended) return;
            _ended = true;
            sessionId = _sessionId;
        }

        try
        {
            _loopCts?.Cancel();
        }
        catch
        {
            // Already disposed/cancelled.
        }

        if (_loopTask is not null)
        {
            try
            {
                // Awaiting the loop first stops a heartbeat from racing the final session-end
                // call.
                await _loopTask.ConfigureAwait(false);
            }
            catch
            {
                // Loop teardown swallowed.
            }
        }

        // Not wrapped in the cancellation of the loop: the caller's token still governs this last
        // call.
        var token = await SafeTokenAsync(ct).ConfigureAwait(false);
        try
        {
            await _api.SessionEndAsync(
                token, sessionId!, _deviceId!, "user_exit", Snapshot(), ElapsedSeconds, ct).ConfigureAwait(false);
        }
        catch
        {
            // Swallow — the user is exiting; never block or surface a failure here.
        }

        // Disposed only after the loop has finished, so the loop never observes a disposed token
        // source.
        _loopCts?.Dispose();
    }

    /// <summary>Token, swallowing acquisition failures — null when none could be obtained.</summary>
    private async Task<string?> SafeTokenAsync(CancellationToken ct)
    {
        try
        {
            return await _accounts.GetAccessTokenAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            // A missing token is passed on as null rather than skipping the call.
            return null;
        }
    }

    private string? SafeDeviceId()
    {
        try
        {
            return _deviceIds.GetOrCreate();
        }
        catch
        {
            // A failure here leaves _deviceId null for every later call this session.
            return null;
        }
    }

    private static string ClientVersion()
    {
        var asm = Assembly.GetEntryAssembly() ?? typeof(SessionTelemetryService).Assembly;
        var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
        {
            // Strip the SourceRevisionId suffix (e.g. "1.2.7+abc123").
            var plus = info.IndexOf('+');
            // "1.2.7+abc123" becomes "1.2.7"; a version with no '+' is returned as it stands.
            return plus >= 0 ? info[..plus] : info;
        }

        // Used when the informational version is absent or blank.
        return asm.GetName().Version?.ToString() ?? "0.0.0";
    }

    private static string OsDescription() => RuntimeInformation.OSDescription;

    // Desktop-only — Windows.
    private static string Platform() => "windows";

    /// <inheritdoc/>
    public async ValueTask DisposeAsync()
    {
        try
        {
            // Disposal only stops the loop; it does not send session-end.
            _loopCts?.Cancel();
        }
        catch
        {
            // Ignore.
        }

        if (_loopTask is not null)
        {
            try
            {
                await _loopTask.ConfigureAwait(false);
            }
            catch
            {
                // Ignore.
            }
        }

        _loopCts?.Dispose();
    }

    /// <summary>One open surface scope: a Stopwatch whose <see cref="SetRunning"/> is flipped by app-level
    /// foreground/background (<c>SetAppActive</c>). Disposing closes it and records its seconds.</summary>
    private sealed class SurfaceScope : IDisposable
    {
        private readonly SessionTelemetryService _owner;
        private readonly string _key;
        private readonly Stopwatch _sw = new();
        private bool _disposed;

        public SurfaceScope(SessionTelemetryService owner, string key)
        {
            _owner = owner;
            _key = key;
        }

        public void SetRunning(bool running)
        {
            if (running) _sw.Start(); else _sw.Stop();
        }

        public void Dispose()
        {
            // Disposal is guarded so that a second Dispose does not add the same seconds twice.
            if (_disposed) return; // Idempotent.
            _disposed = true;
            _sw.Stop();
            // Seconds are truncated here, so part-seconds are always dropped.
            _owner.CloseSurface(this, _key, (int)_sw.Elapsed.TotalSeconds);
        }
    }
}
