using C64UManager.Core.Discovery;

namespace C64UManager.Core.Tests.Device;

public class DiscoveryTests
{
    [Fact]
    public async Task Discover_OnLoopbackFindsTheStandInAndNothingElse()
    {
        // Port 80, where discovery probes; 127.0.0.1 keeps the scan on loopback.
        using var device = StandIn.DeviceRest(port: 80);
        using (var warm = new HttpClient())
            await warm.GetStringAsync("http://127.0.0.1/v1/info");

        // Each host's connect has only 50 ms, which a loaded machine can miss: a few scans are allowed.
        IReadOnlyList<DiscoveredDevice> devices = [];
        for (int scan = 0; scan < 3 && devices.Count == 0; scan++)
            devices = await DeviceDiscoveryService.DiscoverAsync(localIp: "127.0.0.1");
        var found = Assert.Single(devices);

        Assert.Equal(("127.0.0.1", "3.12"), (found.Ip, found.Firmware));
        Assert.Contains("Ultimate", found.Product);
    }
}
