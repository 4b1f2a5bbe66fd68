using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.WinForms;
using Remotely.Agent.Services;
using Remotely.Agent.Tray;
using Remotely.Shared.Models;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Xunit;

namespace AgentTray.Tests;

/// <summary>Runs with XDG_DATA_HOME in a folder of its own, so the state folder is a new one.</summary>
public class TrayTests
{
    /// <summary>The main window as the tray makes it, its handle on the UI thread.</summary>
    internal static MainWindow MainWindowOnUi(IServiceProvider services) => Ui.Run(() =>
    {
        var window = new MainWindow(services, new LanDiscoveryService());
        // Creating the handle here ties the window to the UI thread, so anything it marshals later
        // runs there.
        _ = window.Handle;
        return window;
    });

    /// <summary>
    /// Sends one page command through the WebView2 stand-in on the UI thread, as a page does, and
    /// returns its reply's result.
    /// </summary>
    internal static async Task<JsonElement> Page(MainWindow window, string json)
    {
        var webView = window.Controls.OfType<WebView2>().Single();
        // The command's requestId is kept so the matching reply can be picked out from everything
        // else the window posts.
        var requestId = JsonDocument.Parse(json).RootElement.GetProperty("requestId").GetString();
        // With asynchronous continuations the awaiting test resumes on the thread pool, not inside
        // the Posted handler on the thread that posted.
        var reply = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Subscribed before the message is raised so a reply posted at once is not missed.
        // Handlers are never removed, and each one ignores replies carrying other requestIds.
        webView.CoreWebView2!.Posted += posted =>
        {
            var root = JsonDocument.Parse(posted).RootElement;
            if (root.TryGetProperty("requestId", out var id) && id.GetString() == requestId)
            {
                reply.TrySetResult(root.GetProperty("result"));
            }
        };
        // Raised on the UI thread, where a page's message would arrive.
        Ui.Run(() => webView.CoreWebView2.RaiseWebMessage(json));
        // The test fails after 20 seconds instead of hanging when no reply comes.
        Assert.Same(reply.Task, await Task.WhenAny(reply.Task, Task.Delay(TimeSpan.FromSeconds(20))));
        return await reply.Task;
    }

    [Fact]
    public async Task ContactsFromThePageAreSavedListedAndDeletedAndBlankOnesRefused()
    {
        // Only the config is registered, and it points at port 1 on localhost, where no server
        // listens.
        var services = new ServiceCollection().AddSingleton<IConfigService>(new FixedConfig("https://localhost:1")).BuildServiceProvider();
        var window = MainWindowOnUi(services);

        // A name of a single space must be refused with an error message.
        var refused = await Page(window, """{"cmd":"saveContact","requestId":"1","nome":" ","connectCode":"123456789"}""");
        Assert.False(refused.GetProperty("ok").GetBoolean());
        Assert.NotEmpty(refused.GetProperty("error").GetString());

        var saved = await Page(window, """{"cmd":"saveContact","requestId":"2","nome":"Ana","connectCode":"123456789"}""");
        var id = saved.GetProperty("contact").GetProperty("Id").GetString();
        var listed = await Page(window, """{"cmd":"getContacts","requestId":"3"}""");
        Assert.Contains(listed.EnumerateArray(), c => c.GetProperty("Id").GetString() == id && c.GetProperty("Nome").GetString() == "Ana");

        await Page(window, $$"""{"cmd":"deleteContact","requestId":"4","id":"{{id}}"}""");
        // Checked in LocalStore itself, so the delete must reach the saved contacts and not only
        // the page's view.
        Assert.DoesNotContain(LocalStore.GetContacts(), c => c.Id == id);
    }

    [Fact]
    public void HistoryIsNewestFirst()
    {
        LocalStore.AddHistoryEntry("111111111", "111111111", "Saida");
        LocalStore.AddHistoryEntry("222222222", "222222222", "Saida");

        var history = LocalStore.GetHistory();
        Assert.Equal("222222222", history[0].ConnectCode);
        // The times are compared with >= because two entries added back to back can share a
        // timestamp.
        Assert.True(history[0].Quando >= history[1].Quando);
    }

    [Theory]
    [InlineData("obdador-ra://sessao?host=http://localhost:5443&sessionId=s&accessKey=k")]
    [InlineData("obdador-ra://sessao?host=https://localhost:5443&sessionId=s")]
    public void SupportLinksWithoutHttpsOrAParameterOpenNothing(string link) =>
        Assert.Null(SessaoPorProtocolo.Interpretar(link));

    [Fact]
    public void SupportLinkCarriesTheSessionAndTitle()
    {
        var pedido = SessaoPorProtocolo.Interpretar("obdador-ra://sessao?host=https://localhost:5443/&sessionId=s1&accessKey=k1&titulo=Suporte%20Ana");
        // The expected request has the host's trailing slash removed and %20 decoded to a space,
        // and false where the link says nothing more.
        Assert.Equal(new SessaoPorProtocolo.Pedido("https://localhost:5443", "s1", "k1", "Suporte Ana", false), pedido);
    }

    [Theory]
    [InlineData("99.0.0", true, null, true, true)]
    [InlineData("99.0.0", false, "98.0", true, true)]
    [InlineData("99.0.0", false, "0.1", true, false)]
    [InlineData("0.0.1", true, null, false, false)]
    public async Task UpdateCheckOffersOnlyNewerVersionsAndMarksRequiredOnes(string version, bool mandatory, string? minimum, bool offered, bool required)
    {
        var json = JsonSerializer.Serialize(new { version, url = "Setup.exe", mandatory, minimumVersion = minimum });
        // The checker is expected to fetch /downloads/tray-version.json under the given base URL.
        using var server = new TestHttp(new() { ["/downloads/tray-version.json"] = _ => (200, json) });

        var update = await UpdateChecker.CheckForUpdateAsync(server.Url);

        Assert.Equal(offered, update is not null);
        Assert.Equal(required, update?.Required ?? false);
    }

    [Fact]
    public async Task UpdateInstallDownloadsWithProgressAndAFailedDownloadEndsNotOk()
    {
        // The body is 300,000 bytes, large enough to be read in more than one piece, so progress
        // reaches 100 through steps.
        var file = new string('x', 300_000);
        using var server = new TestHttp(new()
        {
            ["/downloads/tray-version.json"] = _ => (200, """{"version":"9.0.0","url":"Setup.exe"}"""),
            ["/downloads/Setup.exe"] = _ => (200, file)
        });
        var phases = new List<int>();
        Directory.CreateDirectory(Program.PastaDeEstado); // as Main does first

        // The installer's url, Setup.exe, is fetched from /downloads/, the same folder as the
        // version file.
        await AtualizacaoAutomatica.InstalarAsync(server.Url, _ => { }, p => phases.Add(p.Porcento));

        var installer = Path.Combine(Program.PastaDeEstado, "Setup.exe");
        Assert.Equal(file, File.ReadAllText(installer));
        Assert.Contains(100, phases);
        // The installer is started with the shell; here that fails, and the message is the shell's.
        string shell;
        try
        {
            // Starting the installer again here gives the same outcome the update code had, so the
            // expected message is built the same way.
            Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
            shell = "Instalador aberto.";
        }
        catch (Exception ex)
        {
            shell = "A atualização falhou: " + ex.Message;
        }
        Assert.True(AtualizacaoAutomatica.ProgressoAtual.Terminou);
        Assert.Equal(shell, AtualizacaoAutomatica.ProgressoAtual.Mensagem);

        // Nada.exe has no route, so the download gets a 404.
        using var missing = new TestHttp(new() { ["/downloads/tray-version.json"] = _ => (200, """{"version":"9.0.0","url":"Nada.exe"}""") });
        // A null progress callback must be accepted.
        await AtualizacaoAutomatica.InstalarAsync(missing.Url, _ => { }, null);
        var failed = AtualizacaoAutomatica.ProgressoAtual;
        Assert.True(failed.Terminou);
        Assert.False(failed.Ok);
        Assert.Contains("404", failed.Mensagem);
    }

    [Fact]
    public async Task RevalidatingTheAccountRefreshesItOrGoesOfflineOrSignsOut()
    {
        // Switching this off makes the account endpoint answer 401 even with the right token.
        var known = true;
        using var api = new TestHttp(new()
        {
            ["/api/tray/login"] = _ => (200, """{"loginId":"L1","url":""}"""),
            ["/api/tray/login/L1"] = _ => (200, """{"token":"T","conta":{"nome":"Ana","acessoRemoto":true}}"""),
            ["/api/tray/conta"] = r => known && r.Headers["Authorization"] == "Bearer T" ? (200, """{"nome":"Ana Souza","acessoRemoto":true}""") : (401, "")
        });
        // The test changes this variable between calls, so the account must read it on each
        // request.
        Environment.SetEnvironmentVariable("OBDADOR_API_HOST", api.Url);
        var account = new ObdaDorAccount(Program.PastaDeEstado);

        Assert.Equal("Ana", (await account.SignInAsync("demo", CancellationToken.None))!.Nome);
        // Revalidating sends the token T as a Bearer header and takes the fresher name from
        // /api/tray/conta.
        Assert.Equal("Ana Souza", (await account.GetAsync(revalidate: true))!.Nome);

        Environment.SetEnvironmentVariable("OBDADOR_API_HOST", "http://localhost:1");
        // Nothing listens on port 1, so the account is kept and only marked offline, not signed
        // out.
        var offline = await account.GetAsync(revalidate: true);
        Assert.True(offline!.Offline);

        Environment.SetEnvironmentVariable("OBDADOR_API_HOST", api.Url);
        known = false;
        // A 401 signs the account out, and the plain GetAsync that follows stays null, so the
        // sign-out is kept.
        Assert.Null(await account.GetAsync(revalidate: true));
        Assert.Null(await account.GetAsync());
    }

    [Fact]
    public async Task SignInRefusedByTheServiceCarriesItsMessage()
    {
        // The service refuses with 404 and an erro field, whose text must become the exception's
        // message.
        using var api = new TestHttp(new() { ["/api/tray/login"] = _ => (404, """{"erro":"Empresa não encontrada."}""") });
        Environment.SetEnvironmentVariable("OBDADOR_API_HOST", api.Url);

        var error = await Assert.ThrowsAsync<ObdaDorLoginException>(() => new ObdaDorAccount(Program.PastaDeEstado).SignInAsync("x", CancellationToken.None));
        Assert.Equal("Empresa não encontrada.", error.Message);
    }

    [Fact]
    public async Task NetworkBeaconsAreListedButOwnCodeIsNot()
    {
        // Beacons go to the loopback broadcast address.
        Environment.SetEnvironmentVariable("OBDADOR_LAN_BROADCAST", "127.255.255.255");
        using var lan = new LanDiscoveryService();
        var changed = 0;
        lan.PeersChanged += (_, _) => changed++;
        // The tray's own code is 111111111, so the beacon carrying that code must be left out.
        lan.Start(() => "EU", () => "111111111");

        using var other = new UdpClient { EnableBroadcast = true };
        foreach (var code in new[] { "111111111", "222222222" })
        {
            var beacon = Encoding.UTF8.GetBytes($$"""{"MachineName":"PC-{{code}}","ConnectCode":"{{code}}"}""");
            other.Send(beacon, beacon.Length, new IPEndPoint(IPAddress.Parse("127.255.255.255"), LanDiscoveryService.DiscoveryPort));
        }
        // Gives the listener time to receive both beacons.
        await Task.Delay(1000);

        // Other trays on this machine may beacon too: only the peers this test sent count.
        var peer = Assert.Single(lan.GetPeers(), p => p.ConnectCode is "111111111" or "222222222");
        // Of the two codes sent, only the other machine's is listed.
        Assert.Equal("PC-222222222", peer.MachineName);
        Assert.True(changed > 0);
    }
}
