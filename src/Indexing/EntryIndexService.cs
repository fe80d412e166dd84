using System.Text.Json;
using System.Text.Json.Serialization;
using C64UManager.Core.Disk;

namespace C64UManager.Core.Indexing;

/// <summary>
/// Holds <c>entry-index.json</c> beside the settings file: a uid → first-seen entry record.
/// Keyed by the persisted <see cref="CbmEntry.Uid"/>.
///
/// Registration is first-wins, so a uid that is already indexed is a no-op.
/// Saves are debounced and best-effort: the index is an aid, and a lost write is tolerated.
/// </summary>
public sealed class EntryIndexService
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _path;
    private readonly Dictionary<Guid, EntryIndexRecord> _byUid = new();
    private readonly SemaphoreSlim _ioLock = new(1, 1);
    private readonly object _stateLock = new();
    private CancellationTokenSource? _saveDebounceCts;

    /// <summary>
    /// Throws when the settings path has no directory part, because the index file is placed beside
    /// it.
    /// </summary>
    public EntryIndexService(Settings.SettingsService settings)
    {
        var dir = Path.GetDirectoryName(settings.FilePath)
                  ?? throw new InvalidOperationException("Settings file path has no directory.");
        _path = Path.Combine(dir, "entry-index.json");
    }

    public string FilePath => _path;

    /// <summary>Number of indexed entries.</summary>
    public int Count
    {
        get { lock (_stateLock) return _byUid.Count; }
    }

    public async Task LoadAsync(CancellationToken ct = default)
    {
        await _ioLock.WaitAsync(ct);
        try
        {
            // A missing file means an empty index rather than an error.
            if (!File.Exists(_path))
            {
                lock (_stateLock) _byUid.Clear();
                return;
            }

            try
            {
                await using var stream = File.OpenRead(_path);
                var doc = await JsonSerializer.DeserializeAsync<EntryIndexFile>(stream, JsonOpts, ct) ?? new();
                lock (_stateLock)
                {
                    _byUid.Clear();
                    foreach (var e in doc.Entries)
                        if (e.Uid != Guid.Empty) _byUid[e.Uid] = e;
                }
            }
            catch (JsonException)
            {
                // A corrupt file clears the index instead of failing the load, in keeping with it
                // being only an aid.
                lock (_stateLock) _byUid.Clear();
            }
        }
        finally
        {
            _ioLock.Release();
        }
    }

    public bool Contains(Guid uid)
    {
        // The empty uid is never indexed, so it is always reported as absent.
        if (uid == Guid.Empty) return false;
        lock (_stateLock) return _byUid.ContainsKey(uid);
    }

    /// <summary>Record for a uid, or null when unknown.</summary>
    public EntryIndexRecord? Get(Guid uid)
    {
        if (uid == Guid.Empty) return null;
        lock (_stateLock) return _byUid.TryGetValue(uid, out var rec) ? rec : null;
    }

    /// <summary>
    /// First-seen registration. Uids already indexed are skipped, so the per-item cost on a
    /// re-opened disk is a dictionary probe.
    /// </summary>
    public void Register(string diskName, IReadOnlyList<CbmEntry> entries)
    {
        if (entries.Count == 0) return;
        // One timestamp for the whole batch, so entries from a single disk open share the same
        // FirstSeenAt.
        var now = DateTimeOffset.UtcNow;
        var added = false;
        lock (_stateLock)
        {
            foreach (var entry in entries)
            {
                // First-wins: an existing record keeps its original disk and name even when the
                // entry shows up elsewhere later.
                if (entry.Uid == Guid.Empty || _byUid.ContainsKey(entry.Uid)) continue;
                _byUid[entry.Uid] = new EntryIndexRecord
                {
                    Uid = entry.Uid,
                    FirstSeenDiskName = diskName,
                    FirstSeenEntryName = entry.Name,
                    FirstSeenType = entry.Type,
                    FirstSeenAt = now,
                };
                added = true;
            }
        }
        // A save is scheduled only when something new was added, so re-opening a known disk writes
        // nothing.
        if (added) ScheduleSave();
    }

    /// <summary>Cancel any pending debounced save and persist the current index immediately.</summary>
    public async Task FlushAsync(CancellationToken ct = default)
    {
        CancellationTokenSource? cts;
        lock (_stateLock)
        {
            cts = _saveDebounceCts;
            _saveDebounceCts = null;
        }
        // Cancelling outside the lock keeps any cancellation callbacks from running while the
        // state lock is held.
        cts?.Cancel();
        await SaveAsync(ct);
    }

    private void ScheduleSave()
    {
        CancellationTokenSource cts;
        lock (_stateLock)
        {
            // Each registration restarts the one-second window, so a burst of registrations leads
            // to a single write.
            _saveDebounceCts?.Cancel();
            _saveDebounceCts = new CancellationTokenSource();
            cts = _saveDebounceCts;
        }

        var ct = cts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(1000, ct);
                // Final save runs to completion regardless of cancellation-after-delay.
                await SaveAsync(CancellationToken.None);
            }
            catch (OperationCanceledException)
            {
                // Debounce superseded by another register or an explicit FlushAsync.
            }
            catch
            {
                // Best-effort: the index is an aid, and the next registration reschedules.
            }
        });
    }

    private async Task SaveAsync(CancellationToken ct)
    {
        EntryIndexFile doc;
        lock (_stateLock)
        {
            // The snapshot is taken under the state lock so serialization runs without blocking
            // readers and registrations.
            doc = new EntryIndexFile
            {
                SchemaVersion = 1,
                // Entries are written in first-seen order.
                Entries = _byUid.Values.OrderBy(static e => e.FirstSeenAt).ToList(),
            };
        }

        // The IO lock serializes writes against each other and against LoadAsync.
        await _ioLock.WaitAsync(ct);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing to a temporary file and then moving it over the target means a failed write
            // never truncates the existing index.
            var tmp = _path + ".tmp";
            await using (var stream = File.Create(tmp))
            {
                await JsonSerializer.SerializeAsync(stream, doc, JsonOpts, ct);
            }
            File.Move(tmp, _path, overwrite: true);
        }
        finally
        {
            _ioLock.Release();
        }
    }
}

public sealed class EntryIndexFile
{
    public int SchemaVersion { get; set; } = 1;
    public List<EntryIndexRecord> Entries { get; set; } = new();
}

public sealed class EntryIndexRecord
{
    public Guid Uid { get; set; }
    public string FirstSeenDiskName { get; set; } = "";
    public string FirstSeenEntryName { get; set; } = "";
    public CbmFileType FirstSeenType { get; set; }
    public DateTimeOffset FirstSeenAt { get; set; }
}
