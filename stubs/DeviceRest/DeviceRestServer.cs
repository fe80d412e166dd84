// Stand-in for the device's REST API (v1): the server behind Program.cs. Not the device.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;
using C64UManager.Core.Disk;

namespace C64UManager.Stubs.DeviceRest;

/// <summary>
/// Serves the device's v1 REST endpoints on 127.0.0.1, one request at a time. Device paths
/// ("/Usb0/game.prg") are files under the root folder.
/// </summary>
public sealed class DeviceRestServer
{
    private readonly string _root;
    private readonly string? _password;
    private readonly byte[] _memory = new byte[65536];
    private readonly SortedDictionary<string, Drive> _drives = new() { ["a"] = new(8), ["b"] = new(9) };
    private readonly Dictionary<string, Dictionary<string, ConfigItem>> _configs = ConfigItem.Defaults();
    private readonly string _uniqueId = Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();

    public DeviceRestServer(string root, string? password)
    {
        _root = root;
        _password = password;
    }

    /// <summary>Serves until a poweroff command.</summary>
    public async Task RunAsync(int port)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"listening on http://127.0.0.1:{port}/");
        var on = true;
        while (on)
        {
            var ctx = await listener.GetContextAsync();
            // The listener answers a malformed request (a PUT with no length) itself and closes it.
            try { on = await HandleAsync(ctx); }
            catch (ObjectDisposedException) { }
        }
    }

    private async Task<bool> HandleAsync(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        using var body = new MemoryStream();
        await req.InputStream.CopyToAsync(body);
        var segments = req.Url!.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(Uri.UnescapeDataString).ToArray();
        var query = HttpUtility.ParseQueryString(req.Url.Query);

        int status = 200;
        object reply;
        try
        {
            if (_password is not null && req.Headers["X-Password"] != _password)
                throw new DeviceError(403, "Forbidden");
            reply = Route(req.HttpMethod, segments, query, body.ToArray());
        }
        catch (DeviceError e)
        {
            status = e.Status;
            reply = Reply(e.Message);
        }

        var bytes = reply as byte[] ?? Encoding.UTF8.GetBytes(JsonSerializer.Serialize(reply));
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = reply is byte[] ? "application/octet-stream" : "application/json";
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
        return !(status == 200 && segments is ["v1", "machine:poweroff"]);
    }

    private object Route(string method, string[] s, System.Collections.Specialized.NameValueCollection q, byte[] body)
    {
        if (s.Length < 2 || s[0] != "v1") throw new DeviceError(404, "Not found");
        return (method, s[1..]) switch
        {
            ("GET", ["version"]) => new JsonObject { ["version"] = "0.1", ["errors"] = new JsonArray() },
            ("GET", ["info"]) => new JsonObject
            {
                ["product"] = "Ultimate (stand-in)", ["firmware_version"] = "3.12",
                ["fpga_version"] = "121", ["core_version"] = "1.45", ["hostname"] = "c64u-stand-in",
                ["unique_id"] = _uniqueId, ["errors"] = new JsonArray(),
            },
            ("GET", ["drives"]) => new JsonObject
            {
                ["drives"] = new JsonArray(_drives.Select(d => (JsonNode)new JsonObject { [d.Key] = d.Value.ToJson() }).ToArray()),
                ["errors"] = new JsonArray(),
            },
            ("PUT", ["drives", var d]) when d.EndsWith(":mount") => Mount(DriveAt(d), Need(q, "image"), q["type"]),
            ("PUT", ["drives", var d]) when d.EndsWith(":remove") => Remove(DriveAt(d)),
            ("PUT", [("runners:run_prg" or "runners:load_prg") and var r]) => LoadPrg(r, Need(q, "file"), ReadFile(Need(q, "file"))),
            ("POST", [("runners:run_prg" or "runners:load_prg") and var r]) => LoadPrg(r, $"(upload {body.Length} bytes)", body),
            ("PUT", [("runners:run_crt" or "runners:sidplay") and var r]) =>
                Record(r, Need(q, "file"), ReadFile(Need(q, "file")).Length + " bytes" + (q["songnr"] is { } n ? ", song " + n : "")),
            ("PUT", [("machine:reset" or "machine:reboot" or "machine:poweroff") and var m]) => Record(m),
            ("POST", ["machine:writemem"]) => WriteMem(Convert.ToInt32(Need(q, "address"), 16), body, record: true),
            ("GET", ["configs"]) => new JsonObject { ["categories"] = new JsonArray(_configs.Keys.Select(k => (JsonNode)k).ToArray()) },
            ("GET", ["configs", var c]) => new JsonObject
            {
                [c] = new JsonObject(Category(c).Select(i => KeyValuePair.Create(i.Key, i.Value.CurrentJson()))),
            },
            ("GET", ["configs", var c, var i]) => new JsonObject { [c] = new JsonObject { [i] = Item(c, i).ToJson() } },
            ("PUT", ["configs", var c, var i]) => Item(c, i).Set(Need(q, "value")) ? Reply() : throw new DeviceError(400, "Value not accepted"),
            ("PUT", [("configs:save_to_flash" or "configs:load_from_flash" or "configs:reset_to_default") and var a]) => Flash(a),
            ("PUT", ["files", .. var p]) when p.Length > 0 && p[^1].EndsWith(":create_d64")
                => CreateD64(string.Join('/', p)[..^":create_d64".Length], int.Parse(q["tracks"] ?? "35"), q["diskname"]),
            _ => throw new DeviceError(404, "Not found"),
        };
    }

    private Drive DriveAt(string segment)
        => _drives.TryGetValue(segment[..segment.IndexOf(':')], out var d) ? d : throw new DeviceError(404, "No such drive");

    private object Mount(Drive drive, string image, string? type)
    {
        ReadFile(image);
        drive.Image = image;
        drive.Type = type ?? Path.GetExtension(image).TrimStart('.').ToLowerInvariant();
        return Reply();
    }

    private static object Remove(Drive drive)
    {
        drive.Image = null;
        drive.Type = null;
        return Reply();
    }

    /// <summary>Puts a PRG into memory at its two-byte load address.</summary>
    private object LoadPrg(string runner, string what, byte[] prg)
    {
        if (prg.Length < 2) throw new DeviceError(400, "Not a PRG");
        var address = prg[0] | prg[1] << 8;
        WriteMem(address, prg[2..]);
        return Record(runner, what, $"at ${address:X4}, {prg.Length - 2} bytes");
    }

    private object WriteMem(int address, byte[] data, bool record = false)
    {
        if (address < 0 || address + data.Length > _memory.Length) throw new DeviceError(400, "Address out of range");
        data.CopyTo(_memory, address);
        return record ? Record("machine:writemem", $"${address:X4}", Convert.ToHexString(data)) : Reply();
    }

    private Dictionary<string, ConfigItem> Category(string c)
        => _configs.TryGetValue(c, out var items) ? items : throw new DeviceError(404, "No such category");

    private ConfigItem Item(string c, string i)
        => Category(c).TryGetValue(i, out var item) ? item : throw new DeviceError(404, "No such item");

    private object Flash(string action)
    {
        foreach (var item in _configs.Values.SelectMany(items => items.Values))
        {
            switch (action)
            {
                case "configs:save_to_flash": item.Flash = item.Current; break;
                case "configs:load_from_flash": item.Current = item.Flash; break;
                default: item.Current = item.Flash = item.Default; break;
            }
        }
        return Reply();
    }

    /// <summary>Writes a blank D64 (35, 40 or 42 tracks) into an existing folder of the file tree.</summary>
    private object CreateD64(string devicePath, int tracks, string? diskName)
    {
        var file = FilePath(devicePath);
        if (!Directory.Exists(Path.GetDirectoryName(file))) throw new DeviceError(404, "Folder not found");
        var name = Petscii.FromAscii(diskName ?? Path.GetFileNameWithoutExtension(file));
        try
        {
            File.WriteAllBytes(file, D64Writer.CreateBlank(tracks, name, Petscii.FromAscii("01")).ToBytes());
        }
        catch (CbmConstraintViolationException e)
        {
            throw new DeviceError(400, e.Message);
        }
        return Reply();
    }

    private byte[] ReadFile(string devicePath)
    {
        var file = FilePath(devicePath);
        if (!File.Exists(file)) throw new DeviceError(404, "File not found");
        return File.ReadAllBytes(file);
    }

    private string FilePath(string devicePath)
        => Path.GetFullPath(Path.Combine(_root, devicePath.Replace('\\', '/').TrimStart('/')));

    private static string Need(System.Collections.Specialized.NameValueCollection q, string name)
        => q[name] ?? throw new DeviceError(400, $"Missing parameter {name}");

    private static object Record(string action, params string[] details)
    {
        Console.WriteLine(string.Join(' ', details.Prepend(action)));
        return Reply();
    }

    private static JsonObject Reply(params string[] errors)
        => new() { ["errors"] = new JsonArray(errors.Select(e => (JsonNode)e).ToArray()) };

    private sealed class Drive(int busId)
    {
        public string? Image { get; set; }
        public string? Type { get; set; }

        public JsonObject ToJson() => new()
        {
            ["enabled"] = true, ["bus_id"] = busId, ["type"] = Type, ["image_file"] = Image,
        };
    }

    private sealed class DeviceError(int status, string message) : Exception(message)
    {
        public int Status { get; } = status;
    }
}
