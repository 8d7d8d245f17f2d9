// Stand-in for the maker's update server: an HttpListener on 127.0.0.1 that answers the update
// check with the release it was given and serves the setup file's bytes with a Content-Length.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;

namespace Lanronex.Stubs;

public sealed class UpdateServer : IDisposable
{
    private readonly HttpListener _listener = new();

    /// <summary>The check's answer: version, url, sha256 and size.</summary>
    public object Release { get; set; } = new { };

    public byte[] Setup { get; set; } = [];

    public string Url { get; }

    public UpdateServer()
    {
        // A port the system hands out is free; it is let go again just before the listener takes it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();

        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            var body = context.Request.Url!.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? Setup
                : JsonSerializer.SerializeToUtf8Bytes(Release);
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
