using System.Globalization;
using System.Xml.Linq;

namespace C64UManager.Core.Rp9;

/// <summary>
/// Parsed RP9 manifest. The schema is the RetroPlatform namespace
/// <c>http://www.retroplatform.com</c> with blocks:
/// <c>description</c> (metadata), <c>configuration</c> (machine + peripherals),
/// <c>media</c> (executable/disk images as namespaced child elements such as
/// &lt;prg&gt;/&lt;d64&gt;/&lt;crt&gt;), and <c>extras</c>
/// (help, screenshots: namespaced child elements with a <c>type</c> attribute).
/// </summary>
public sealed class Rp9Manifest
{
    public const string ManifestEntryName = "rp9-manifest.xml";

    public static readonly XNamespace Ns = "http://www.retroplatform.com";

    // description
    public string? Title { get; init; }
    public string? Year { get; init; }
    public string? Type { get; init; }
    public string? Genre { get; init; }
    public string? Language { get; init; }
    public int? Rating { get; init; }
    public bool Keyboard { get; init; }
    public bool Joystick { get; init; }
    public IReadOnlyList<Rp9Entity> Publishers { get; init; } = [];

    // configuration
    public string? System { get; init; }
    public string? Compatibility { get; init; }
    public IReadOnlyList<string> Peripherals { get; init; } = [];

    // media entries, ordered by priority
    public IReadOnlyList<Rp9MediaRef> Media { get; init; } = [];

    // extras
    public IReadOnlyList<Rp9ExtraRef> Extras { get; init; } = [];

    /// <summary>
    /// Media is already priority-sorted by Parse, so this reorder only matters for instances built
    /// by hand; OrderBy is stable, so equal priorities keep manifest order.
    /// </summary>
    public Rp9MediaRef? PrimaryMedia => Media.OrderBy(m => m.Priority).FirstOrDefault();

    /// <summary>running screenshot if any (image type=screen-running), else the first image.</summary>
    public Rp9ExtraRef? Screenshot => Extras.FirstOrDefault(e =>
        e.Element == "image" && e.Type == "screen-running")
        ?? Extras.FirstOrDefault(e => e.Element == "image");

    /// <summary>help/documentation file if any (document type=help).</summary>
    public Rp9ExtraRef? Help => Extras.FirstOrDefault(e => e.Element == "document" && e.Type == "help")
        ?? Extras.FirstOrDefault(e => e.Element == "document");

    public static Rp9Manifest Parse(Stream xml)
    {
        var doc = XDocument.Load(xml);
        // XDocument.Load throws on an empty or malformed stream before this point; the null root
        // check only guards a document with no element.
        var root = doc.Root ?? throw new InvalidDataException("Empty RP9 manifest.");
        // The root element's own name is never checked, only that it holds a namespaced
        // <application> child.
        var appEl = root.Element(Ns + "application");
        if (appEl is null) throw new InvalidDataException("RP9 manifest has no <application>.");

        var desc = appEl.Element(Ns + "description");
        var conf = appEl.Element(Ns + "configuration");
        var media = appEl.Element(Ns + "media");
        var extras = appEl.Element(Ns + "extras");

        // Only the publisher type is collected from description entities; other entity types are
        // skipped.
        var publishers = ParseEntities(desc, "publisher");

        return new Rp9Manifest
        {
            Title = desc?.Element(Ns + "title")?.Value.Trim(),
            Year = desc?.Element(Ns + "year")?.Value.Trim(),
            Type = desc?.Element(Ns + "type")?.Value.Trim(),
            Genre = desc?.Element(Ns + "genre")?.Value.Trim(),
            Language = desc?.Element(Ns + "language")?.Value.Trim(),
            Rating = ParseIntOrNull(desc?.Element(Ns + "rating")?.Value),
            Keyboard = ParseBool(desc?.Element(Ns + "keyboard")?.Value),
            Joystick = ParseBool(desc?.Element(Ns + "joystick")?.Value),

            Publishers = publishers,

            System = conf?.Element(Ns + "system")?.Value.Trim(),
            Compatibility = conf?.Element(Ns + "compatibility")?.Value.Trim(),
            Peripherals = conf?.Elements(Ns + "peripheral")
                .Select(e => e.Value.Trim())
                .Where(s => !string.IsNullOrEmpty(s))
                .ToArray() ?? [],

            Media = ParseMedia(media),
            Extras = ParseExtras(extras),
        };
    }

    // ---------- helpers ----------
    // Entity elements carry a type attribute and a priority attribute (1 = best).
    // We keep only non-empty, non-OID values of the requested type and return
    // them priority-ordered so the best (priority 1) name is first.
    private static IReadOnlyList<Rp9Entity> ParseEntities(XElement? desc, string type)
    {
        if (desc is null) return [];
        var hits = new List<Rp9Entity>();
        foreach (var el in desc.Elements(Ns + "entity"))
        {
            var a = el.Attribute("type")?.Value ?? "";
            if (!string.Equals(a, type, StringComparison.OrdinalIgnoreCase)) continue;
            var v = el.Value.Trim();
            if (string.IsNullOrEmpty(v)) continue;
            // Drop bare OIDs ("1.3.6.…"): all digits and dots → OID, drop.
            if (LooksLikeOid(v)) continue;
            // A missing or unparsable priority sorts last (int.MaxValue); OrderBy is stable, so
            // ties keep document order.
            var pri = ParseIntOrNull(el.Attribute("priority")?.Value) ?? int.MaxValue;
            // The stored kind keeps the attribute's original casing, because the match above
            // ignores case.
            hits.Add(new Rp9Entity(a, v, pri));
        }
        return [.. hits.OrderBy(e => e.Priority)]; // 1=best first
    }

    private static IReadOnlyList<Rp9MediaRef> ParseMedia(XElement? media)
    {
        if (media is null) return [];
        var list = new List<Rp9MediaRef>();
        // Every namespaced child element of <media> is one media entry (prg|d64|crt|…).
        foreach (var el in media.Elements())
            if (el.Name.Namespace == Ns)
            {
                var fn = el.Value.Trim();                       // the file path is the element content
                if (string.IsNullOrEmpty(fn)) continue;
                var pri = ParseIntOrNull(el.Attribute("priority")?.Value) ?? int.MaxValue;
                // The element's local name becomes the kind, for example "d64" for <d64>.
                list.Add(new Rp9MediaRef(el.Name.LocalName, fn, pri));
            }
        return [.. list.OrderBy(m => m.Priority)];
    }

    private static IReadOnlyList<Rp9ExtraRef> ParseExtras(XElement? extras)
    {
        if (extras is null) return [];
        var list = new List<Rp9ExtraRef>();
        foreach (var el in extras.Elements())
            if (el.Name.Namespace == Ns)
            {
                var fn = el.Value.Trim();                       // file path in content
                if (string.IsNullOrEmpty(fn)) continue;
                // A missing type attribute becomes an empty string, so such an extra is only
                // picked as a fallback by Screenshot or Help.
                var type = el.Attribute("type")?.Value ?? "";
                var pri = ParseIntOrNull(el.Attribute("priority")?.Value) ?? int.MaxValue;
                list.Add(new Rp9ExtraRef(el.Name.LocalName, type, fn, pri));
            }
        return [.. list.OrderBy(e => e.Priority)];
    }

    private static int? ParseIntOrNull(string? s)
        => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>
    /// Only "true" in any case, with surrounding whitespace, gives true; "1", "yes" or a missing
    /// value give false.
    /// </summary>
    private static bool ParseBool(string? s)
        => string.Equals(s?.Trim(), "true", StringComparison.OrdinalIgnoreCase);

    // OIDs ("1.3.6.1.…"): letters present → real name.
    private static bool LooksLikeOid(string s)
    {
        // Strings shorter than five characters are never treated as OIDs, so a short value such as
        // "1.2" is kept as a name.
        if (s.Length < 5) return false;
        int dots = 0;
        foreach (var c in s)
        {
            if (c == '.') dots++;
            else if (!char.IsDigit(c)) return false; // has letters → human name
        }
        return dots >= 2; // pure digits+dots → OID
    }
}

/// <summary>A disk/exe media reference.</summary>
public sealed record Rp9MediaRef(string Kind, string FileName, int Priority);
/// <summary>A named entity (publisher, …) with disambiguation priority.</summary>
public sealed record Rp9Entity(string Kind, string DisplayText, int Priority);
/// <summary>A sidecar file (help, screenshot) with element + type + file.</summary>
public sealed record Rp9ExtraRef(string Element, string Type, string FileName, int Priority);
