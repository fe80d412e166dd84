namespace C64UManager.Core.Settings;

/// <summary>Application settings stored in settings.json.</summary>
public sealed class AppSettings
{
    public DeviceSettings Device { get; set; } = new();
    public FtpSettings Ftp { get; set; } = new();
}

/// <summary>How the device is reached over REST.</summary>
public sealed class DeviceSettings
{
    /// <summary>Host name or address, optionally with ":port"; empty = not configured.</summary>
    public string Host { get; set; } = "";

    /// <summary>Sent as X-Password on every REST request; empty = no header.</summary>
    public string RestPassword { get; set; } = "";
}

/// <summary>FTP login to the device; empty credentials mean anonymous.</summary>
public sealed class FtpSettings
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public int Port { get; set; } = 21;
}
