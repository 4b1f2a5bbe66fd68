using Remotely.Agent.Services;
using Remotely.Shared.Models;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace AgentTray.Tests;

[CollectionDefinition("Server")]
public class ServerCollection : ICollectionFixture<ServerFixture>
{
}

/// <summary>
/// The server stand-in (stubs/Server, built by scripts/test.sh) on a free localhost port, started
/// once for the tests of the "Server" collection. Keeps the lines it logs.
/// </summary>
public sealed class ServerFixture : IDisposable
{
    private readonly Process _server;
    private readonly List<string> _log = new();

    public ServerFixture()
    {
        var port = TestHttp.FreePort();
        Url = $"http://localhost:{port}";

        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "RemotelyAgent.sln")))
        {
            root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))!;
        }
        var dll = Path.Combine(root, "stubs", "Server", "bin", "Debug", "net10.0", "Server.dll");
        var downloads = Path.Combine(Path.GetTempPath(), "server-downloads-" + port);
        _server = new Process
        {
            StartInfo = new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Url} --Downloads \"{downloads}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            }
        };
        _server.OutputDataReceived += (_, e) =>
        {
            lock (_log)
            {
                if (e.Data is not null)
                {
                    _log.Add(e.Data);
                }
            }
        };
        _server.Start();
        _server.BeginOutputReadLine();
        for (var i = 0; ; i++)
        {
            try
            {
                using var client = new TcpClient("localhost", port);
                break;
            }
            catch (SocketException) when (i < 150)
            {
                Thread.Sleep(200);
            }
        }
    }

    public string Url { get; }

    /// <summary>Waits for a line the server logged.</summary>
    public Task WaitForLog(Func<string, bool> match) => Wait.Until(() =>
    {
        lock (_log)
        {
            return _log.Any(match);
        }
    });

    /// <summary>POST /api/Connect, as a viewer asks for a session.</summary>
    public async Task<HttpStatusCode> Connect(string connectCode, string password)
    {
        using var http = new HttpClient();
        var body = $$"""{"connectCode":"{{connectCode}}","password":"{{password}}","requesterName":"Teste"}""";
        using var response = await http.PostAsync(Url + "/api/Connect", new StringContent(body, Encoding.UTF8, "application/json"));
        return response.StatusCode;
    }

    public void Dispose()
    {
        _server.Kill();
        _server.Dispose();
    }
}

/// <summary>One device's connection info, pointed at the server stand-in.</summary>
internal sealed class FixedConfig(string host) : IConfigService
{
    private readonly ConnectionInfo _info = new() { Host = host, OrganizationID = "org-testes" };

    public ConnectionInfo GetConnectionInfo() => _info;
}

internal static class Wait
{
    public static Task Until(Func<bool> condition) => Until(() => Task.FromResult(condition()));

    /// <summary>Polls until the condition holds, failing after 20 seconds.</summary>
    public static async Task Until(Func<Task<bool>> condition)
    {
        for (var i = 0; i < 200; i++)
        {
            if (await condition())
            {
                return;
            }
            await Task.Delay(100);
        }
        Assert.Fail("The condition did not hold within 20 seconds.");
    }
}

/// <summary>
/// A UI thread with a message loop, as the tray's own: windows made here get their handles on it,
/// and what they marshal runs on it.
/// </summary>
internal static class Ui
{
    private static readonly Control Marshal = Start();

    private static Control Start()
    {
        Control? control = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            control = new Control();
            _ = control.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return control!;
    }

    public static T Run<T>(Func<T> func) => (T)Marshal.Invoke(func);

    public static void Run(Action action) => Marshal.Invoke(action);
}
