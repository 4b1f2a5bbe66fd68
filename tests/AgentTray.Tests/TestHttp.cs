/*
 * Serves fixed replies on a free localhost port. The constructor picks the port, starts an
 * HttpListener and leaves a background loop running. That loop answers each request by its exact
 * path from the route table, or with 404 and an empty body, until Dispose closes the listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace AgentTray.Tests;

/// <summary>A small HTTP server on localhost answering each path from a table.</summary>
internal sealed class TestHttp : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, Func<HttpListenerRequest, (int Status, string Body)>> _routes;

    public TestHttp(Dictionary<string, Func<HttpListenerRequest, (int Status, string Body)>> routes)
    {
        _routes = routes;
        Url = $"http://localhost:{FreePort()}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        // Not awaited: the loop runs for the life of the listener.
        _ = Serve();
    }

    public string Url { get; }

    /// <summary>A localhost port that nothing listens on now.</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        // Port 0 lets the system choose a free port. The probe is stopped at once so the caller
        // can bind that port.
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                // GetContextAsync throws once Dispose has closed the listener, which ends the
                // loop.
                return;
            }
            var (status, body) = _routes.TryGetValue(context.Request.Url.AbsolutePath, out var route)
                ? route(context.Request)
                : (404, string.Empty);
            context.Response.StatusCode = status;
            var bytes = Encoding.UTF8.GetBytes(body);
            // Every reply, a 404 included, is labelled as JSON.
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
