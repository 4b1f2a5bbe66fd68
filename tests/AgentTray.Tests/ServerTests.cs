using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Remotely.Agent.Interfaces;
using Remotely.Agent.Services;
using Remotely.Agent.Tray;
using Remotely.Agent.Tray.Native;
using System.Net;
using System.Drawing;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace AgentTray.Tests;

/// <summary>The jobs that run against the server stand-in, through the tray's own classes.</summary>
[Collection("Server")]
public class ServerTests(ServerFixture server)
{
    /// <summary>The agent's services as the tray registers them, for one new device.</summary>
    private void Register(IServiceCollection services)
    {
        Remotely.Agent.Program.RegisterServices(services);
        services.AddSingleton<IConfigService>(new FixedConfig(server.Url));
        // Registered after RegisterServices, so this updater is the one resolved.
        services.AddSingleton<IUpdater, NoOpUpdater>();
    }

    private async Task<(InProcessAgentGateway Gateway, IServiceProvider Services)> StartAgent()
    {
        var services = new ServiceCollection();
        Register(services);
        var provider = services.BuildServiceProvider();
        // Awaited before the gateway is returned: the first test expects IsConnected to be true
        // straight afterwards.
        await Remotely.Agent.Program.Init(provider);
        return (new InProcessAgentGateway(provider), provider);
    }

    /// <summary>Connects from the main window's page, as a user does, and returns the viewer it opened.</summary>
    private async Task<ViewerWindow> OpenViewer(IServiceProvider services, string connectCode, string password, string requesterName)
    {
        var reply = await TrayTests.Page(TrayTests.MainWindowOnUi(services), $$"""{"cmd":"connect","requestId":"c","connectCode":"{{connectCode}}","password":"{{password}}","requesterName":"{{requesterName}}"}""");
        Assert.True(reply.GetProperty("ok").GetBoolean());
        // The page's ok reply is not taken as proof of a join. The test waits until the server
        // logs JoinSession for this requester, then takes the last open ViewerWindow as the one
        // just opened.
        await server.WaitForLog(line => line.Contains("JoinSession") && line.Contains(requesterName));
        // Application.OpenForms is read on the UI thread that owns the windows.
        return Ui.Run(() => Application.OpenForms.OfType<ViewerWindow>().Last());
    }

    [Fact]
    public async Task TheAgentComesOnlineWithTheServersCodeAndPasswords()
    {
        var (gateway, _) = await StartAgent();

        Assert.True(await gateway.IsConnected());
        var code = await gateway.GetConnectCode();
        Assert.Matches("^[0-9]{9}$", code);
        var password = await gateway.RotateSessionPassword();
        Assert.True(await gateway.SetUnattendedPassword("fixa-123"));

        // Both the rotated session password and the unattended one must open a session, and any
        // other password gets 401.
        Assert.Equal(HttpStatusCode.OK, await server.Connect(code, password));
        Assert.Equal(HttpStatusCode.OK, await server.Connect(code, "fixa-123"));
        Assert.Equal(HttpStatusCode.Unauthorized, await server.Connect(code, "errada"));
    }

    [Fact]
    public async Task ConnectingOpensAViewerThatDrawsTheRemoteScreenAndSendsInput()
    {
        var (gateway, services) = await StartAgent();
        var viewer = await OpenViewer(services, await gateway.GetConnectCode(), await gateway.RotateSessionPassword(), "Técnico Viewer");
        var panel = Ui.Run(() => viewer.Controls.OfType<RenderPanel>().Single());

        // The stand-in desktop is blue where the panel is black without a frame.
        await Wait.Until(() => Ui.Run(() =>
        {
            using var picture = new Bitmap(panel.Width, panel.Height);
            panel.DrawToBitmap(picture, new Rectangle(0, 0, panel.Width, panel.Height));
            // Samples the centre pixel: a blue channel above 60 means a frame has been drawn.
            return picture.GetPixel(panel.Width / 2, panel.Height / 2).B > 60;
        }));
        // OnMouseDown is protected, so it is called through reflection to act as a left click at
        // the panel's centre.
        Ui.Run(() => typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(panel, new object[] { new MouseEventArgs(MouseButtons.Left, 1, panel.Width / 2, panel.Height / 2, 0) }));

        // The middle of the panel is the middle of the 1280x720 remote screen.
        await server.WaitForLog(line => Regex.IsMatch(line, "MouseDown button 0 at 6(39|40),3(59|60)$"));
        Ui.Run(viewer.Close);
    }

    [Fact]
    public async Task AViewerThatJoinsIsListedAndEndingItEndsBothSides()
    {
        var (gateway, services) = await StartAgent();
        var viewer = await OpenViewer(services, await gateway.GetConnectCode(), await gateway.RotateSessionPassword(), "Técnica Sessão");

        // Polled because the session list fills only after the viewer has joined.
        await Wait.Until(async () => (await gateway.GetActiveSessions()).Count == 1);
        var session = (await gateway.GetActiveSessions()).Single();
        Assert.Equal("Técnica Sessão", session.RequesterName);
        await gateway.EndSession(session.SessionId);

        await Wait.Until(async () => (await gateway.GetActiveSessions()).Count == 0);
        // The viewer's label changes to the ended message once the agent has ended the session.
        await Wait.Until(() => Ui.Run(() => viewer.Controls.OfType<Label>().Single().Text) == "A sessão foi encerrada.");
        Ui.Run(viewer.Close);
    }

    [Fact]
    public async Task EndingASessionInTheSessionsWindowWhenTheAgentCallFailsIsLogged()
    {
        // The session is listed, but the agent never came online, so ending it fails.
        var services = new ServiceCollection();
        Register(services);
        var provider = services.BuildServiceProvider();
        // Program.Init is never called, so this session is listed while the agent is offline.
        provider.GetRequiredService<IRemoteSessionRegistry>().Add("s-sem-agente", "Ana");
        // Program.Agent is static and non-public, and the sessions window uses it, so it is set
        // through reflection and reset to null at the end so it does not leak into other tests.
        var agent = typeof(Remotely.Agent.Tray.Program).GetProperty("Agent", BindingFlags.Static | BindingFlags.NonPublic)!;
        agent.SetValue(null, new InProcessAgentGateway(provider));
        var window = Ui.Run(() => { var w = new SessionsWindow(); w.Show(); return w; });
        // Flattens the whole control tree, putting each child ahead of its descendants.
        static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
        Button? end = null;
        // Polled because the button appears only once the window has filled its list.
        await Wait.Until(() => (end = Ui.Run(() => All(window).OfType<Button>().FirstOrDefault(b => b.Text == "Encerrar"))) is not null);

        // The confirmation is answered Yes as soon as it opens.
        var confirmed = Task.Run(() => Wait.Until(() => Ui.Run(() =>
        {
            // A form with this title that is not a MainWindow is taken to be the confirmation box.
            var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is not MainWindow && f.Text == "ObdaDor Remotely");
            box?.Controls.OfType<Button>().First(b => b.Text == "Yes").PerformClick();
            return box is not null;
        })));
        // Ui.Run blocks until the click returns, and the click waits on the modal confirmation.
        // The task that answers Yes therefore has to be started first, on another thread.
        Ui.Run(end!.PerformClick);
        await confirmed;

        var log = Path.Combine(Remotely.Agent.Tray.Program.PastaDeEstado, "tray-debug.log");
        await Wait.Until(() => File.Exists(log) && File.ReadAllText(log).Contains("could not end session s-sem-agente"));
        Ui.Run(window.Dispose);
        agent.SetValue(null, null);
    }

    [Fact]
    public async Task AfterTheServiceAnsweredTheFifthMissedProbeHostsTheAgentHere()
    {
        using var host = Host.CreateDefaultBuilder().ConfigureServices((_, services) => Register(services)).Build();
        // The fake service answers two connections, the first probe and the IsConnected request,
        // and then stops listening, so later probes find no pipe.
        var service = ServiceGatewayTests.Serve(new(), _ => new TrayIpcResponse { Success = true, Value = "true" }, 2);
        var gateway = new AdaptiveAgentGateway(host);
        var probed = DateTime.UtcNow;

        Assert.True(await gateway.IsConnected());
        Assert.True(AdaptiveAgentGateway.LastResolvedToService);
        // Awaited so the pipe is closed before the missed probes are counted.
        await service;

        for (var miss = 1; miss <= 5; miss++)
        {
            // The pipe is probed again only 10 seconds after the last probe.
            var next = probed.AddSeconds(10.5) - DateTime.UtcNow;
            // Waits until 10.5 s after the last probe; for example, if 2 s have passed it waits
            // 8.5 s. A negative wait is clamped to zero because Task.Delay rejects negative spans.
            await Task.Delay(next > TimeSpan.Zero ? next : TimeSpan.Zero);
            probed = DateTime.UtcNow;
            await gateway.IsConnected();
            // The gateway stays with the service for misses one to four and changes over on the
            // fifth.
            Assert.Equal(miss < 5, AdaptiveAgentGateway.LastResolvedToService);
        }

        // Polled because the agent is now hosted here and needs time to reach the server and get
        // its nine-digit code.
        await Wait.Until(async () => (await gateway.GetConnectCode()).Length == 9);
        await host.StopAsync();
    }
}
