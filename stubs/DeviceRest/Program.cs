// Stand-in for the device's REST API (v1), for tests and local runs: not the device.
// It answers every endpoint that C64URestClient calls, on 127.0.0.1 only, keeping a 64 KB memory,
// drives a and b, config items with a flash copy, and a file tree (the folder the FTP server
// serves). Each runner and machine command is written to stdout as one line, so a caller can see
// what was run.
//   dotnet run --project stubs/DeviceRest -- [--port 80] [--root FOLDER] [--password PW]
using C64UManager.Stubs.DeviceRest;

var port = 80;
var root = Directory.GetCurrentDirectory();
string? password = null;
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--root": root = Path.GetFullPath(args[i + 1]); break;
        case "--password": password = args[i + 1]; break;
        default: Console.Error.WriteLine($"unknown option {args[i]}"); return 2;
    }
}

await new DeviceRestServer(root, password).RunAsync(port);
return 0;
