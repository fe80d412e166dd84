/*
 * Wraps the device's v1 HTTP endpoints in async methods that return typed results or complete when
 * the device accepts a command. Every request body runs inside ExecuteAsync, which bumps a
 * telemetry counter and turns transport failures and client timeouts into C64UApiException. Each
 * body gets a fresh HttpClient from NewClient, pointed at the currently configured host. Any
 * non-success status goes through EnsureSuccessAsync, which also throws C64UApiException, carrying
 * the status code and response body. Command endpoints share PutAsync and BuildQuery, read
 * endpoints parse JSON and fall back to empty results when properties are missing, and config
 * items are turned into schema descriptors by ParseConfigItem.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace C64UManager.Core.Rest;

/// <summary>
/// Minimal C64 Ultimate REST client covering the v1 surface the manager needs:
/// drive mount control, runners, configuration, memory writes and machine commands.
/// </summary>
public sealed class C64URestClient : IC64URestClient
{
    /// <summary>
    /// Name passed to IHttpClientFactory.CreateClient, so any handlers or defaults registered under
    /// this name apply to every request made here.
    /// </summary>
    public const string HttpClientName = "c64u";
    private readonly IHttpClientFactory _factory;
    private readonly C64UManager.Core.Settings.SettingsService _settings;

    public C64URestClient(IHttpClientFactory factory, C64UManager.Core.Settings.SettingsService settings)
    {
        _factory = factory;
        _settings = settings;
    }

    /// <summary>
    /// Reads the host on every call, so a settings change takes effect on the next request; a blank
    /// host throws InvalidOperationException, which ExecuteAsync does not catch and which reaches
    /// the caller unwrapped.
    /// </summary>
    private HttpClient NewClient()
    {
        var c = _factory.CreateClient(HttpClientName);
        var host = _settings.Current.Device.Host;
        if (string.IsNullOrWhiteSpace(host))
        {
            throw new InvalidOperationException("Device host not configured.");
        }
        c.BaseAddress = new Uri($"http://{host}/");
        // When this expires, HttpClient raises TaskCanceledException while the caller's token is
        // still uncancelled, and ExecuteAsync reports that as a timeout; PostPrgAsync raises the
        // limit to 30 seconds.
        c.Timeout = TimeSpan.FromSeconds(10);
        return c;
    }

    public Task<VersionInfo> GetVersionAsync(CancellationToken ct = default)
        => ExecuteAsync(async () =>
        {
            using var c = NewClient();
            using var resp = await c.GetAsync("v1/version", ct).ConfigureAwait(false);
            await EnsureSuccessAsync(resp, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);
            // A response without a version property yields an empty version string rather than an
            // error.
            var v = doc.RootElement.TryGetProperty("version", out var el) ? el.GetString() ?? "" : "";
            return new VersionInfo(v);
        }, ct);

    public Task<DeviceInfo> GetInfoAsync(CancellationToken ct = default)
        => ExecuteAsync(async () =>
        {
            using var c = NewClient();
            using var resp = await c.GetAsync("v1/info", ct).ConfigureAwait(false);
            await EnsureSuccessAsync(resp, ct).ConfigureAwait(false);
            // Uses JsonOpts for case-insensitive member matching; a literal JSON null body becomes
            // a DeviceInfo of six empty strings.
            return await resp.Content.ReadFromJsonAsync<DeviceInfo>(JsonOpts, ct).ConfigureAwait(false)
                   ?? new DeviceInfo("", "", "", "", "", "");
        }, ct);

    public Task<IReadOnlyList<string>> GetConfigCategoryNamesAsync(CancellationToken ct = default)
        => ExecuteAsync<IReadOnlyList<string>>(async () =>
        {
            using var c = NewClient();
            using var resp = await c.GetAsync("v1/configs", ct).ConfigureAwait(false);
            await EnsureSuccessAsync(resp, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);
            var list = new List<string>();
            // A missing or non-array categories property gives an empty list, and non-string array
            // entries are skipped rather than coerced.
            if (doc.RootElement.TryGetProperty("categories", out var cats)
                && cats.ValueKind == JsonValueKind.Array)
            {
                foreach (var cat in cats.EnumerateArray())
                {
                    if (cat.ValueKind == JsonValueKind.String)
                    {
                        list.Add(cat.GetString() ?? "");
                    }
                }
            }
            return list;
        }, ct);

    public Task<IReadOnlyList<ConfigEntry>> GetConfigCategoryAsync(string category, CancellationToken ct = default)
        => ExecuteAsync(async () =>
        {
            using var c = NewClient();
            // The category goes into a single path segment, so spaces are escaped as %20 and
            // slashes cannot split it.
            var path = $"v1/configs/{Uri.EscapeDataString(category)}";
            using var resp = await c.GetAsync(path, ct).ConfigureAwait(false);
            await EnsureSuccessAsync(resp, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);

            var list = new List<ConfigEntry>();
            // The response is keyed by the unescaped category name and matched with exact case; if
            // that key is absent or not an object, the result is an empty list.
            if (doc.RootElement.TryGetProperty(category, out var inner)
                && inner.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in inner.EnumerateObject())
                {
                    // Numbers keep their raw text, so 1.50 stays "1.50", and nested objects or
                    // arrays are returned as their raw JSON text.
                    var v = prop.Value.ValueKind switch
                    {
                        JsonValueKind.String => prop.Value.GetString() ?? "",
                        JsonValueKind.Number => prop.Value.GetRawText(),
                        JsonValueKind.True   => "true",
                        JsonValueKind.False  => "false",
                        _ => prop.Value.GetRawText()
                    };
                    list.Add(new ConfigEntry(prop.Name, v));
                }
            }
            // The cast plays the same role as the explicit type argument on the category-names
            // method, fixing the task's result type to the interface.
            return (IReadOnlyList<ConfigEntry>)list;
        }, ct);

    public Task<IReadOnlyList<DriveStatus>> GetDrivesAsync(CancellationToken ct = default)
        => ExecuteAsync<IReadOnlyList<DriveStatus>>(async () =>
        {
            using var c = NewClient();
            using var resp = await c.GetAsync("v1/drives", ct).ConfigureAwait(false);
            await EnsureSuccessAsync(resp, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);

            var list = new List<DriveStatus>();
            // Firmware returns: { "drives": [ { "a": { ... }, "b": { ... } } ] }
            var root = doc.RootElement;
            // A missing or malformed drives array yields no drives instead of an exception.
            if (!root.TryGetProperty("drives", out var drives) || drives.ValueKind != JsonValueKind.Array)
            {
                return list;
            }
            foreach (var wrapper in drives.EnumerateArray())
            {
                // Each array element may hold several drives keyed by letter; for the shape in the
                // comment above, one wrapper with a and b produces two DriveStatus entries whose
                // Drive is "a" and "b".
                foreach (var prop in wrapper.EnumerateObject())
                {
                    var obj = prop.Value;
                    // Prefers a numeric bus_id, so 8 becomes "8"; otherwise it falls back to a bus
                    // property, and otherwise to an empty string.
                    string bus = obj.TryGetProperty("bus_id", out var bid) && bid.ValueKind == JsonValueKind.Number
                                 ? bid.GetInt32().ToString()
                                 : (obj.TryGetProperty("bus", out var b) ? b.GetString() ?? "" : "");
                    // An absent enabled flag counts as disabled, and an absent image_file or type
                    // leaves ImagePath or ImageType null.
                    list.Add(new DriveStatus(
                        Bus:        bus,
                        Drive:      prop.Name,
                        Enabled:    obj.TryGetProperty("enabled", out var en) && en.GetBoolean(),
                        ImagePath:  obj.TryGetProperty("image_file", out var img) ? img.GetString() : null,
                        ImageType:  obj.TryGetProperty("type", out var ty) ? ty.GetString() : null
                    ));
                }
            }
            return list;
        }, ct);

    public Task MountAsync(string drive, string imagePath, DiskType? type, MountMode mode,
                           CancellationToken ct = default)
    {
        // Counted before the request is sent, so a mount that later fails is still recorded.
        C64UManager.Core.Telemetry.SessionTelemetry.Counters?.OnC64uDiskMounted();

        // The mode name is lowercased; only names that lowercase to readwrite or readonly pass
        // through, and every other MountMode value is sent as unlinked.
        var q = new Dictionary<string, string>
        {
            ["image"] = imagePath,
            ["mode"]  = mode.ToString().ToLowerInvariant() switch { "readwrite" => "readwrite", "readonly" => "readonly", _ => "unlinked" },
        };
        // The type parameter is omitted when null; otherwise the enum name is lowercased, so a
        // member named D64 is sent as d64.
        if (type is not null) q["type"] = type.Value.ToString().ToLowerInvariant();
        // The drive name is inserted without escaping, so drive "a" produces v1/drives/a:mount
        // followed by the encoded query.
        return PutAsync($"v1/drives/{drive}:mount", q, ct);
    }

    public Task EjectAsync(string drive, CancellationToken ct = default)
        => PutAsync($"v1/drives/{drive}:remove", null, ct);

    public Task RunPrgAsync(string filePath, CancellationToken ct = default)
    {
        C64UManager.Core.Telemetry.SessionTelemetry.Counters?.OnC64uFileLaunched();
        // The file path refers to the device's own filesystem and travels in the query string, not
        // the body.
        return PutAsync("v1/runners:run_prg",
            new Dictionary<string, string> { ["file"] = filePath }, ct);
    }

    public Task LoadPrgAsync(string filePath, CancellationToken ct = default)
        => PutAsync("v1/runners:load_prg",
            new Dictionary<string, string> { ["file"] = filePath }, ct);

    /// <summary>
    /// Unlike RunPrgAsync, the program bytes come from the caller's stream and are uploaded in the
    /// POST body.
    /// </summary>
    public Task RunPrgPostAsync(Stream prgBytes, string fileName, CancellationToken ct = default)
    {
        C64UManager.Core.Telemetry.SessionTelemetry.Counters?.OnC64uFileLaunched();
        return PostPrgAsync("v1/runners:run_prg", prgBytes, fileName, ct);
    }

    public Task LoadPrgPostAsync(Stream prgBytes, string fileName, CancellationToken ct = default)
        => PostPrgAsync("v1/runners:load_prg", prgBytes, fileName, ct);

    private Task PostPrgAsync(string endpoint, Stream prgBytes, string fileName, CancellationToken ct)
        => ExecuteAsync(async () =>
        {
            _ = fileName;
            // The client is new for this call, so its timeout can still be changed before the
            // first request is sent.
            using var c = NewClient();
            // Allow longer timeout for large uploads
            c.Timeout = TimeSpan.FromSeconds(30);

            // Disposing this StreamContent also disposes prgBytes, so the caller's stream is
            // consumed and closed by this call and cannot be reused for a retry.
            using var content = new StreamContent(prgBytes);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

            using var resp = await c.PostAsync(endpoint, content, ct).ConfigureAwait(false);
            await EnsureSuccessAsync(resp, ct).ConfigureAwait(false);
        }, ct);

    public Task RunCrtAsync(string filePath, CancellationToken ct = default)
    {
        C64UManager.Core.Telemetry.SessionTelemetry.Counters?.OnC64uFileLaunched();
        return PutAsync("v1/runners:run_crt",
            new Dictionary<string, string> { ["file"] = filePath }, ct);
    }

    /// <summary>
    /// Uses the same endpoint that SendMachineCommandAsync picks for HardReset.
    /// </summary>
    public Task ResetMachineAsync(CancellationToken ct = default)
        => PutAsync("v1/machine:reset", null, ct);

    public Task SetConfigItemAsync(string category, string item, string value, CancellationToken ct = default)
        => ExecuteAsync(async () =>
        {
            using var c = NewClient();
            // Category and item are escaped as path segments, while the value goes through
            // HttpUtility.UrlEncode; a value of "1541 II" is therefore sent as value=1541+II.
            var path = $"v1/configs/{Uri.EscapeDataString(category)}/{Uri.EscapeDataString(item)}?value={System.Web.HttpUtility.UrlEncode(value)}";
            // The PUT carries no body; everything the device needs is in the path and query.
            using var req = new HttpRequestMessage(HttpMethod.Put, path);
            using var resp = await c.SendAsync(req, ct).ConfigureAwait(false);
            await EnsureSuccessAsync(resp, ct).ConfigureAwait(false);
        }, ct);

    public Task<string> GetConfigCategoryRawAsync(string category, CancellationToken ct = default)
        => ExecuteAsync(async () =>
        {
            using var c = NewClient();
            var path = $"v1/configs/{Uri.EscapeDataString(category)}";
            using var resp = await c.GetAsync(path, ct).ConfigureAwait(false);
            await EnsureSuccessAsync(resp, ct).ConfigureAwait(false);
            // Returns the body unparsed; GetConfigItemSchemaAsync and ParseConfigItem consume the
            // item variant.
            return await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }, ct);

    public Task<string> GetConfigItemRawAsync(string category, string item, CancellationToken ct = default)
        => ExecuteAsync(async () =>
        {
            using var c = NewClient();
            var path = $"v1/configs/{Uri.EscapeDataString(category)}/{Uri.EscapeDataString(item)}";
            using var resp = await c.GetAsync(path, ct).ConfigureAwait(false);
            await EnsureSuccessAsync(resp, ct).ConfigureAwait(false);
            return await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }, ct);

    public async Task<ConfigItemValue> GetConfigItemSchemaAsync(string category, string item, CancellationToken ct = default)
    {
        // Each call goes through ExecuteAsync, so it increments the network counter and maps
        // failures just like a direct fetch.
        var raw = await GetConfigItemRawAsync(category, item, ct).ConfigureAwait(false);
        return ParseConfigItem(category, item, raw);
    }

    public async Task<IReadOnlyList<ConfigItemValue>> GetConfigCategoryRichAsync(string category, CancellationToken ct = default)
    {
        // Two-phase: enumerate names, then fetch each item.
        var entries = await GetConfigCategoryAsync(category, ct).ConfigureAwait(false);
        // A category with N entries costs 1 + N sequential requests, each with its own client and
        // timeout.
        var result = new List<ConfigItemValue>(entries.Count);
        foreach (var entry in entries)
        {
            // Cancellation is checked between item fetches, so a cancelled token stops the loop
            // before the next request and discards the items collected so far.
            ct.ThrowIfCancellationRequested();
            result.Add(await GetConfigItemSchemaAsync(category, entry.Key, ct).ConfigureAwait(false));
        }
        return result;
    }

    /// <summary>
    /// Writes the device's current configuration to flash; the two methods below reload from flash
    /// or restore defaults through the same PUT path.
    /// </summary>
    public Task SaveConfigsToFlashAsync(CancellationToken ct = default)
        => PutAsync("v1/configs:save_to_flash", null, ct);

    public Task LoadConfigsFromFlashAsync(CancellationToken ct = default)
        => PutAsync("v1/configs:load_from_flash", null, ct);

    public Task ResetConfigsToDefaultAsync(CancellationToken ct = default)
        => PutAsync("v1/configs:reset_to_default", null, ct);

    /// <summary>
    /// Parse a single-item GET response into a strongly-typed schema descriptor.
    /// The envelope shape ({ "category": { "item": { … } } }) varies by item kind:
    /// enums expose <c>values</c>, integers expose <c>min/max/format</c>, plain
    /// strings expose only <c>default</c>. Missing-item or malformed responses produce an
    /// <see cref="ConfigItemKind.Unknown"/> descriptor with empty <c>Current</c>.
    /// </summary>
    private static ConfigItemValue ParseConfigItem(string category, string item, string rawJson)
    {
        // Only JsonException is caught here. The checks below run in order values, presets, then
        // min and max, so an item advertising both values and min/max is classified as Enum or
        // Bool.
        try
        {
            using var doc = JsonDocument.Parse(rawJson);
            if (!doc.RootElement.TryGetProperty(category, out var catEl) || catEl.ValueKind != JsonValueKind.Object)
            {
                return UnknownItem(category, item);
            }
            // Item lookup uses exact case, so a casing mismatch produces an Unknown descriptor.
            if (!catEl.TryGetProperty(item, out var itemEl))
            {
                return UnknownItem(category, item);
            }

            // Plain scalar response — string-typed item with no schema attached.
            if (itemEl.ValueKind != JsonValueKind.Object)
            {
                // A bare scalar becomes a String item whose value is that scalar's text and whose
                // default is an empty string.
                var raw = JsonScalarToString(itemEl);
                return new ConfigItemValue(
                    new ConfigItemSchema(category, item, ConfigItemKind.String, null, null, null, null, ""),
                    raw);
            }

            string current = itemEl.TryGetProperty("current", out var c) ? JsonScalarToString(c) : "";
            // When no default is advertised, the current value doubles as the default; when
            // neither is present, both are empty strings.
            string? defaultVal = itemEl.TryGetProperty("default", out var d) ? JsonScalarToString(d) : current;

            if (itemEl.TryGetProperty("values", out var valsEl) && valsEl.ValueKind == JsonValueKind.Array)
            {
                var values = ReadStringArray(valsEl);
                // A two-entry list such as Off/On becomes Bool, while On/Off or a three-entry list
                // stays Enum.
                var kind = LooksLikeBool(values) ? ConfigItemKind.Bool : ConfigItemKind.Enum;
                return new ConfigItemValue(
                    new ConfigItemSchema(category, item, kind, values, null, null, null, defaultVal),
                    current);
            }
            if (itemEl.TryGetProperty("presets", out var presetEl) && presetEl.ValueKind == JsonValueKind.Array)
            {
                var presets = ReadStringArray(presetEl);
                return new ConfigItemValue(
                    new ConfigItemSchema(category, item, ConfigItemKind.Preset, presets, null, null, null, defaultVal),
                    current);
            }
            // Both keys must be present for Integer; a non-numeric min or max is kept as null
            // rather than rejecting the item.
            if (itemEl.TryGetProperty("min", out var minEl) && itemEl.TryGetProperty("max", out var maxEl))
            {
                long? min = minEl.ValueKind == JsonValueKind.Number ? minEl.GetInt64() : null;
                long? max = maxEl.ValueKind == JsonValueKind.Number ? maxEl.GetInt64() : null;
                // A format is kept only when it is a JSON string.
                string? format = itemEl.TryGetProperty("format", out var fmtEl) && fmtEl.ValueKind == JsonValueKind.String
                    ? fmtEl.GetString() : null;
                return new ConfigItemValue(
                    new ConfigItemSchema(category, item, ConfigItemKind.Integer, null, min, max, format, defaultVal),
                    current);
            }
            // No constraint markers — treat as a string-typed item usable as a text input.
            return new ConfigItemValue(
                new ConfigItemSchema(category, item, ConfigItemKind.String, null, null, null, null, defaultVal),
                current);
        }
        catch (JsonException)
        {
            return UnknownItem(category, item);
        }
    }

    /// <summary>
    /// Unknown descriptors have empty default and current values, so a UI can show them without
    /// null checks.
    /// </summary>
    private static ConfigItemValue UnknownItem(string category, string item)
        => new(new ConfigItemSchema(category, item, ConfigItemKind.Unknown, null, null, null, null, ""), "");

    /// <summary>Bool when the firmware advertises exactly two state names forming a
    /// standard toggle pair (Disabled/Enabled, Off/On, No/Yes), case-insensitively. Anything else
    /// stays Enum and renders as a dropdown.</summary>
    private static bool LooksLikeBool(IReadOnlyList<string> values)
    {
        // Order matters: Enabled followed by Disabled does not match any pair and remains an Enum.
        if (values.Count != 2) return false;
        var a = values[0];
        var b = values[1];
        return (a.Equals("Disabled", StringComparison.OrdinalIgnoreCase) && b.Equals("Enabled", StringComparison.OrdinalIgnoreCase))
            || (a.Equals("Off", StringComparison.OrdinalIgnoreCase) && b.Equals("On", StringComparison.OrdinalIgnoreCase))
            || (a.Equals("No", StringComparison.OrdinalIgnoreCase) && b.Equals("Yes", StringComparison.OrdinalIgnoreCase));
    }

    private static IReadOnlyList<string> ReadStringArray(JsonElement arr)
    {
        // Pre-sized to the array length because every element is added, either directly or after
        // coercion.
        var result = new List<string>(arr.GetArrayLength());
        foreach (var el in arr.EnumerateArray())
        {
            if (el.ValueKind == JsonValueKind.String)
            {
                result.Add(el.GetString() ?? "");
            }
            else
            {
                // Non-string entries are coerced to text so the UI can still display them.
                result.Add(JsonScalarToString(el));
            }
        }
        return result;
    }

    /// <summary>
    /// JSON null maps to an empty string, and objects or arrays become their raw JSON text.
    /// </summary>
    private static string JsonScalarToString(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.String => el.GetString() ?? "",
        JsonValueKind.Number => el.GetRawText(),
        JsonValueKind.True   => "true",
        JsonValueKind.False  => "false",
        JsonValueKind.Null   => "",
        _ => el.GetRawText(),
    };

    public Task WriteMemAsync(int address, byte[] data, CancellationToken ct = default)
        => ExecuteAsync(async () =>
        {
            using var c = NewClient();
            // The address is formatted as at least four uppercase hex digits, so 53280 becomes
            // D020 and 1024 becomes 0400; a negative int prints as eight hex digits.
            var path = $"v1/machine:writemem?address={address:X4}";
            // The bytes are sent as the raw POST body, to be written starting at that address.
            using var content = new ByteArrayContent(data);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            using var resp = await c.PostAsync(path, content, ct).ConfigureAwait(false);
            await EnsureSuccessAsync(resp, ct).ConfigureAwait(false);
        }, ct);

    public Task SendMachineCommandAsync(MachineCommand command, CancellationToken ct = default)
    {
        // Any command value not listed falls back to the reset endpoint.
        var path = command switch
        {
            MachineCommand.HardReset => "v1/machine:reset",
            MachineCommand.Reboot => "v1/machine:reboot",
            MachineCommand.PowerOff => "v1/machine:poweroff",
            _ => "v1/machine:reset"
        };
        return PutAsync(path, null, ct);
    }

    public Task PlaySidAsync(string filePath, int? songNumber, CancellationToken ct = default)
    {
        C64UManager.Core.Telemetry.SessionTelemetry.Counters?.OnC64uFileLaunched();
        var q = new Dictionary<string, string> { ["file"] = filePath };
        // songnr is sent only when a song number is given; otherwise the query carries just the
        // file.
        if (songNumber.HasValue)
        {
            q["songnr"] = songNumber.Value.ToString();
        }
        return PutAsync("v1/runners:sidplay", q, ct);
    }

    public Task CreateD64Async(string filePath, int tracks, string diskName, CancellationToken ct = default)
    {
        // A null or empty disk name omits diskname entirely.
        var q = new Dictionary<string, string> { ["tracks"] = tracks.ToString() };
        if (!string.IsNullOrEmpty(diskName))
        {
            q["diskname"] = diskName;
        }
        // A path such as games\new.d64 with 35 tracks becomes
        // v1/files/games/new.d64:create_d64?tracks=35.
        return PutAsync($"v1/files{NormalizePathEscaped(filePath)}:create_d64", q, ct);
    }

    private Task PutAsync(string path, Dictionary<string, string>? query, CancellationToken ct)
        => ExecuteAsync(async () =>
        {
            using var c = NewClient();
            // The query is appended as text to the relative path; BuildQuery returns an empty
            // string when there is nothing to add.
            using var req = new HttpRequestMessage(HttpMethod.Put, path + BuildQuery(query));
            using var resp = await c.SendAsync(req, ct).ConfigureAwait(false);
            await EnsureSuccessAsync(resp, ct).ConfigureAwait(false);
        }, ct);

    /// <summary>
    /// Keys and values are form-encoded, so the image path /Usb0/a b.d64 is sent as
    /// %2fUsb0%2fa+b.d64. Entries with null values are skipped, and if every entry is skipped the
    /// result is empty instead of a bare question mark.
    /// </summary>
    private static string BuildQuery(Dictionary<string, string>? q)
    {
        if (q is null || q.Count == 0)
        {
            return "";
        }
        var sb = new System.Text.StringBuilder("?");
        bool first = true;
        foreach (var kv in q)
        {
            if (kv.Value is null)
            {
                continue;
            }
            if (!first)
            {
                sb.Append('&');
            }
            sb.Append(System.Web.HttpUtility.UrlEncode(kv.Key));
            sb.Append('=');
            sb.Append(System.Web.HttpUtility.UrlEncode(kv.Value));
            first = false;
        }
        // A length of 1 means only the leading ? was written.
        return sb.Length == 1 ? "" : sb.ToString();
    }

    /// <summary>
    /// Converts backslashes to slashes and forces a leading slash, so games\x.d64 becomes
    /// /games/x.d64; an empty or null path becomes the root /.
    /// </summary>
    private static string NormalizePath(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return "/";
        }
        path = path.Replace('\\', '/');
        if (!path.StartsWith('/'))
        {
            path = "/" + path;
        }
        return path;
    }

    /// <summary>
    /// Raw URL-escape the path segments of a file path. Useful for manually constructed
    /// restful endpoints that don't use an HTTP client's URI builder.
    /// </summary>
    internal static string NormalizePathEscaped(string path)
    {
        // Dropping empty segments collapses doubled and trailing slashes, so //a//b/ becomes /a/b
        // and an empty path stays /. Each segment is escaped on its own, so spaces become %20 here
        // instead of the + used in queries.
        var parts = NormalizePath(path).Split('/', StringSplitOptions.RemoveEmptyEntries);
        return "/" + string.Join("/", parts.Select(Uri.EscapeDataString));
    }

    /// <summary>
    /// Passes success codes through; for any other status it throws C64UApiException carrying the
    /// numeric status and, when it can be read, the response body.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        if (resp.IsSuccessStatusCode)
        {
            return;
        }
        string? body = null;
        // Reading the body is best effort; any failure is swallowed so the status-based error is
        // what the caller sees.
        try { body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false); } catch { }
        // 403 and 404 get fixed messages; any other code produces text such as C64U returned 500
        // Internal Server Error.
        var msg = resp.StatusCode switch
        {
            HttpStatusCode.Forbidden => "Authentication failed (X-Password missing or wrong).",
            HttpStatusCode.NotFound  => "Endpoint or resource not found.",
            _                        => $"C64U returned {(int)resp.StatusCode} {resp.ReasonPhrase}.",
        };
        throw new C64UApiException((int)resp.StatusCode, body, msg);
    }

    /// <summary>
    /// HttpRequestException becomes a C64UApiException with status 0. TaskCanceledException is
    /// treated as a timeout only when the caller's token is not cancelled; a genuine caller
    /// cancellation propagates unchanged. C64UApiException from EnsureSuccessAsync, JSON parse
    /// errors and other exceptions pass through unwrapped.
    /// </summary>
    private static async Task<T> ExecuteAsync<T>(Func<Task<T>> op, CancellationToken ct)
    {
        // C64U network-call counter at the entry — counts attempts, not
        // successes (a connection-refused still means the user *tried*).
        C64UManager.Core.Telemetry.SessionTelemetry.Counters?.OnUltimateNetworkCall();
        try
        {
            return await op().ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new C64UApiException(0, null, "Cannot reach device.", ex);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new C64UApiException(0, null, "Device did not respond in time.", ex);
        }
    }

    /// <summary>
    /// Mirrors the generic overload for operations with no result, so both must keep the same
    /// counting and exception mapping.
    /// </summary>
    private static async Task ExecuteAsync(Func<Task> op, CancellationToken ct)
    {
        C64UManager.Core.Telemetry.SessionTelemetry.Counters?.OnUltimateNetworkCall();
        try
        {
            await op().ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new C64UApiException(0, null, "Cannot reach device.", ex);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new C64UApiException(0, null, "Device did not respond in time.", ex);
        }
    }

    /// <summary>
    /// Used only when deserializing DeviceInfo, letting JSON property names match record members
    /// regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
    };
}
