using System.Text;

namespace C64UManager.Core.DirArt;

/// <summary>
/// Preset naming: the slug a preset is known by, which built-in presets are matched on.
/// </summary>
public static class DirArtPresetService
{
    /// <summary>
    /// Lower-case letters and digits of the name, every other run of characters folded into one
    /// '-', with no leading or trailing '-'. "Top Edge!" gives "top-edge".
    /// </summary>
    public static string Slugify(string name)
    {
        var slug = new StringBuilder(name.Length);
        foreach (var ch in name)
        {
            if (char.IsAsciiLetterOrDigit(ch))
                slug.Append(char.ToLowerInvariant(ch));
            else if (slug.Length > 0 && slug[^1] != '-')
                slug.Append('-');
        }

        return slug.ToString().TrimEnd('-');
    }
}
