namespace C64UManager.Core.Ftp;

/// <summary>
/// Remote paths join with '/' no matter what the development host is, so these
/// helpers stay off Path.Combine (which produces backslashes on Windows).
/// </summary>
public static class RemotePath
{
    public static string Join(string dir, string name) =>
        string.IsNullOrEmpty(dir) ? "/" + name : dir.EndsWith('/') ? dir + name : dir + "/" + name;

    public static string Parent(string remotePath)
    {
        var i = remotePath.LastIndexOf('/');
        // A slash at index 0 or none at all yields "/", so "/SD" and "a.prg" both have the root as
        // parent.
        return i <= 0 ? "/" : remotePath[..i];
    }
}
