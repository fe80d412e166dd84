using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace C64UManager.Core.Discovery;

/// <summary>
/// Represents a discovered C64 Ultimate device on the local network.
/// </summary>
public record DiscoveredDevice(string Ip, string Product, string Firmware);

/// <summary>
/// Service for discovering C64 Ultimate devices on the local network by scanning the subnet.
/// </summary>
public static class DeviceDiscoveryService
{
    /// <summary>
    /// Scans the local subnet for devices exposing the Ultimate REST API.
    /// </summary>
    /// <param name="cancellationToken">A token to allow cancellation/fast-return.</param>
    /// <param name="localIp">The local IPv4 address whose /24 is scanned; null finds the machine's
    /// own LAN address.</param>
    /// <returns>An array of discovered devices.</returns>
    public static async Task<IReadOnlyList<DiscoveredDevice>> DiscoverAsync(CancellationToken cancellationToken = default, string? localIp = null)
    {
        // Without a local IPv4 address there is no subnet to scan, so the result is an empty list
        // rather than an error.
        localIp ??= GetLocalIpAddress();
        if (localIp == null)
        {
            return Array.Empty<DiscoveredDevice>();
        }

        var segments = localIp.Split('.');
        // Only a dotted four-part IPv4 string yields a /24 prefix; anything else returns empty.
        if (segments.Length != 4)
        {
            return Array.Empty<DiscoveredDevice>();
        }

        var subnet = $"{segments[0]}.{segments[1]}.{segments[2]}.";

        // 1. Concurrently probe port 80 on all hosts in the subnet with a short timeout
        var portChecks = new List<Task<string?>>();
        // Host 0 and host 255 are skipped because in a /24 they are the network and broadcast
        // addresses.
        for (var i = 1; i <= 254; i++)
        {
            var ip = $"{subnet}{i}";
            // All 254 connects run at once, each cut off after 50 ms, so the first stage takes
            // roughly one timeout rather than 254 of them.
            portChecks.Add(CheckPortOpenAsync(ip, 80, 50, cancellationToken));
        }

        var ipsWithPort80 = await Task.WhenAll(portChecks);
        // Failed or timed-out probes come back as null, and OfType drops them.
        var candidateIps = ipsWithPort80.OfType<string>().ToList();

        // 2. Concurrently check REST response on candidates to identify C64 Ultimate API
        var restChecks = candidateIps.Select(ip => CheckUltimateApiAsync(ip, 500, cancellationToken));
        var restResults = await Task.WhenAll(restChecks);

        return restResults.OfType<DiscoveredDevice>().ToList();
    }

    private static string? GetLocalIpAddress()
    {
        try
        {
            // Get outbound network interface IP by opening a socket to a public address
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Connecting a UDP socket sends no packet; it only makes the OS choose the outbound
            // interface, whose address is then read back.
            socket.Connect(IPAddress.Parse("8.8.8.8"), 80);
            if (socket.LocalEndPoint is IPEndPoint endPoint)
            {
                return endPoint.Address.ToString();
            }
        }
        catch
        {
            // Fall through to the network interfaces
        }

        // Fallback to looking through network interfaces
        foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            // Interfaces that are down, and loopback, are skipped so the scan never targets
            // 127.0.0.x.
            if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up ||
                ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
            {
                continue;
            }

            foreach (var addr in ni.GetIPProperties().UnicastAddresses)
            {
                if (addr.Address.AddressFamily == AddressFamily.InterNetwork)
                {
                    return addr.Address.ToString();
                }
            }
        }

        return null;
    }

    private static async Task<string?> CheckPortOpenAsync(string ip, int port, int timeoutMs, CancellationToken ct)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source honours both the caller's token and the per-host timeout,
            // whichever fires first.
            cts.CancelAfter(timeoutMs);

            using var client = new TcpClient();
            await client.ConnectAsync(ip, port, cts.Token);
            return ip;
        }
        catch
        {
            return null;
        }
    }

    private static async Task<DiscoveredDevice?> CheckUltimateApiAsync(string ip, int timeoutMs, CancellationToken ct)
    {
        try
        {
            // A new HttpClient per candidate is short-lived here because only hosts with port 80
            // open reach this point.
            using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };
            var url = $"http://{ip}/v1/info";
            using var response = await http.GetAsync(url, ct);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var content = await response.Content.ReadAsStringAsync(ct);
            // Attempt to extract product and firmware version
            try
            {
                using var doc = JsonDocument.Parse(content);
                var root = doc.RootElement;
                var productStr = root.TryGetProperty("product", out var productProp)
                    ? productProp.GetString() ?? ""
                    : "";

                // A product field matching "Ultimate" or "1541" accepts the device; other JSON
                // drops through to the raw-text check below.
                if (productStr.Contains("Ultimate", StringComparison.OrdinalIgnoreCase) ||
                    productStr.Contains("1541", StringComparison.OrdinalIgnoreCase))
                {
                    var firmwareStr = root.TryGetProperty("firmware_version", out var firmwareProp)
                        ? firmwareProp.GetString() ?? "Unknown"
                        : "Unknown";

                    return new DiscoveredDevice(ip, productStr, firmwareStr);
                }
            }
            catch
            {
                // Not usable JSON; fall back to the raw text below
            }

            // Fallback: look for string patterns in the raw response
            if (content.Contains("Ultimate", StringComparison.OrdinalIgnoreCase) ||
                content.Contains("1541", StringComparison.OrdinalIgnoreCase))
            {
                return new DiscoveredDevice(ip, "Ultimate Device", "Unknown");
            }

            return null;
        }
        catch
        {
            // Ignored
        }

        return null;
    }
}
