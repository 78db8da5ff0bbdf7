using System.Net;
using System.Net.Sockets;

namespace UDM.App.Tests;

/// <summary>
/// An HTTP server on 127.0.0.1 for the tests; every request goes to the handler.
/// </summary>
internal sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public TestServer(Action<HttpListenerContext> handle)
    {
        Url = $"http://127.0.0.1:{FreePort()}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                _ = Task.Run(() =>
                {
                    // A client that stops reading, as a paused download does, breaks the write.
                    try { handle(context); context.Response.Close(); }
                    catch (Exception) { }
                });
            }
        });
    }

    public string Url { get; }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();
}
