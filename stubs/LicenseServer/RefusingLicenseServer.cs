// Stand-in for the licence server (not the real service): listens on 127.0.0.1 and refuses every
// call with a JSON {"error": "<code>"} body. It never issues a token, a lease or a tier.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace C64UManager.Stubs.LicenseServer;

/// <summary>
/// Answers 401 "unauthorized" to sign-in, token refresh and every /api/me call, 403 "forbidden" to
/// every other /api call and 404 "not_found" elsewhere. Each request is logged as
/// "METHOD PATH -> STATUS BODY", so a run shows what the client sent.
/// </summary>
public sealed class RefusingLicenseServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Action<string> _log;
    private readonly Task _loop;

    /// <summary>Base address the server listens on, e.g. http://127.0.0.1:5123/.</summary>
    public Uri BaseAddress { get; }

    /// <param name="port">Loopback port; 0 picks a free one.</param>
    /// <param name="log">Receives one line per request.</param>
    public RefusingLicenseServer(int port, Action<string> log)
    {
        _log = log;
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        BaseAddress = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseAddress.ToString());
        _listener.Start();
        _loop = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }

            string path = ctx.Request.Url!.AbsolutePath;
            string body;
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                body = await reader.ReadToEndAsync();

            (int status, string code) =
                !path.StartsWith("/api/", StringComparison.Ordinal) ? (404, "not_found")
                : path is "/api/auth/login" or "/api/auth/refresh" || path == "/api/me" || path.StartsWith("/api/me/", StringComparison.Ordinal)
                    ? (401, "unauthorized")
                    : (403, "forbidden");

            _log($"{ctx.Request.HttpMethod} {path} -> {status} {body}");

            var answer = Encoding.UTF8.GetBytes($"{{\"error\":\"{code}\"}}");
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = answer.Length;
            await ctx.Response.OutputStream.WriteAsync(answer);
            ctx.Response.Close();
        }
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
        try { _loop.Wait(TimeSpan.FromSeconds(5)); } catch { /* loop ends with the listener */ }
    }
}
