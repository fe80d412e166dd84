// Stand-in for the licence server (not the real service): starts RefusingLicenseServer on
// 127.0.0.1 and logs each request to standard output until Ctrl+C.
// Usage: dotnet run --project stubs/LicenseServer [-- PORT]   (no port: a free one is picked)
using C64UManager.Stubs.LicenseServer;

int port = args.Length > 0 ? int.Parse(args[0]) : 0;
using var server = new RefusingLicenseServer(port, line => Console.WriteLine(line));
Console.WriteLine($"Licence server stand-in refusing every call on {server.BaseAddress}");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
