using System.Collections.Concurrent;
using System.Text.Json;
using C64UManager.Core.Licensing;
using C64UManager.Core.Settings;
using C64UManager.Stubs.LicenseServer;
using Microsoft.Extensions.DependencyInjection;

namespace C64UManager.Core.Tests.Licensing;

/// <summary>
/// The licensing services wired as the app wires them (named "license-api" client, license.json
/// beside settings.json in a temp folder) against the refusing licence-server stand-in on a free
/// loopback port. Dispose stops the stand-in and removes the folder.
/// </summary>
public sealed class StandInApp : IDisposable
{
    private readonly RefusingLicenseServer _server;
    private readonly ServiceProvider _services;
    private readonly ConcurrentQueue<string> _log = new();

    public string Dir { get; } = Directory.CreateTempSubdirectory("c64u-lic-").FullName;
    public LicenseSettingsService Store { get; }
    public HttpLicenseApiClient Api { get; }
    public ServerAccountService Accounts { get; }

    /// <param name="stored">What license.json holds before the services start.</param>
    public StandInApp(Action<LicenseSettings>? stored = null)
    {
        _server = new RefusingLicenseServer(0, _log.Enqueue);
        var baseAddress = _server.BaseAddress;
        _services = new ServiceCollection()
            .AddHttpClient(HttpLicenseApiClient.HttpClientName, c => c.BaseAddress = baseAddress).Services
            .BuildServiceProvider();
        Api = new HttpLicenseApiClient(_services.GetRequiredService<IHttpClientFactory>()
            .CreateClient(HttpLicenseApiClient.HttpClientName));

        Store = new LicenseSettingsService(new SettingsService(Path.Combine(Dir, "settings.json")));
        if (stored is not null)
        {
            stored(Store.Current);
            Store.Save();
        }
        Store.LoadAsync().GetAwaiter().GetResult();
        Accounts = new ServerAccountService(Api, Store, new MachineFingerprintComputer());
    }

    /// <summary>A stored session as a previous sign-in leaves it; the stand-in accepts none of it.</summary>
    public static Action<LicenseSettings> StoredSession(TimeSpan tokenLife) => s =>
    {
        s.Email = "user@example.com";
        s.CachedToken = "stored-access-token";
        s.TokenExpiresAt = DateTime.UtcNow + tokenLife;
        s.ActivationId = "stored-refresh-token";
        s.DeviceName = "Desk";
    };

    /// <summary>Paths the stand-in was asked for, in order.</summary>
    public IReadOnlyList<string> Paths => _log.Select(l => l.Split(' ')[1]).ToList();

    /// <summary>JSON bodies sent to <paramref name="path"/>, waiting briefly for a late one.</summary>
    public IReadOnlyList<JsonElement> Bodies(string path, int atLeast = 1)
    {
        for (int i = 0; i < 250 && Matching(path).Count() < atLeast; i++) Thread.Sleep(20);
        return Matching(path).Select(b => JsonDocument.Parse(b).RootElement).ToList();
    }

    private IEnumerable<string> Matching(string path)
        => _log.Select(l => l.Split(' ', 5)).Where(p => p[1] == path).Select(p => p[4]);

    public void Dispose()
    {
        _server.Dispose();
        _services.Dispose();
        Directory.Delete(Dir, recursive: true);
    }
}
