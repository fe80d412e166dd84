namespace C64UManager.Core.Disk.Formats;

/// <summary>CBM DOS filename wildcards, as directory commands use them.</summary>
public static class CbmWildcard
{
    /// <summary>
    /// True when the entry's name matches <paramref name="pattern"/>: <c>*</c> matches the rest of
    /// the name, <c>?</c> any one character, every other character itself, ignoring case (PETSCII
    /// names read back in upper case).
    /// </summary>
    public static bool MatchesEntry(string pattern, CbmEntry entry)
    {
        string name = entry.Name;
        for (int i = 0; i < pattern.Length; i++)
        {
            if (pattern[i] == '*') return true;
            if (i >= name.Length || (pattern[i] != '?' && char.ToUpperInvariant(pattern[i]) != char.ToUpperInvariant(name[i]))) return false;
        }
        return pattern.Length == name.Length;
    }
}
