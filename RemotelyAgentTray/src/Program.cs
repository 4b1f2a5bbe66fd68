using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Remotely.Agent.Interfaces;
using Remotely.Agent.Models;
using Remotely.Agent.Services;
using Remotely.Shared.Models;
using System.Diagnostics;
using System.Text.Json;

namespace Remotely.Agent.Tray;

internal static class Program
{
    /// <summary>
    /// The GUID suffix keeps these kernel object names from clashing with other programs; all three
    /// must stay identical across versions or a new build cannot find a running older one.
    /// </summary>
    private const string SingleInstanceMutexName = "ObdaDor.RemoteAccess.Tray.SingleInstance.{6F1B0F2A-6C4E-4B7C-9E9E-9B7B7C5A2C11}";
    private const string ShowWindowEventName = "ObdaDor.RemoteAccess.Tray.ShowWindow.{6F1B0F2A-6C4E-4B7C-9E9E-9B7B7C5A2C11}";
    private const string AbrirSessaoEventName = "ObdaDor.RemoteAccess.Tray.AbrirSessao.{6F1B0F2A-6C4E-4B7C-9E9E-9B7B7C5A2C11}";
    private const string StartHiddenSwitch = "--minimized";

    /// <summary>
    /// Servidor e organizacao padrao gravados no <c>ConnectionInfo.json</c> quando ele ainda nao existe.
    /// </summary>
    private const string DefaultServerHost = "https://remote-server.example";
    private const string DefaultOrganizationId = "00000000-0000-0000-0000-000000000000";

    private static readonly string StateDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObdaDor", "RemoteAccess", "State");

    private static readonly string LogPath = Path.Combine(StateDir, "tray-debug.log");

    internal static bool IsServiceMode { get; private set; }

    /// <summary>
    /// Mostra um balão no tray do Windows (<c>NotifyIcon.BalloonTipText</c>).
    /// </summary>
    internal static Action<string, string, Action?>? MostrarBalao { get; set; }

    /// <summary>A versão que o painel avisou estar disponível, esperando o usuário concordar.</summary>
    internal static UpdateInfo? PendingUpdate { get; set; }

    /// <summary>
    /// Pede ao agente que instale a atualização. Se isso não for possível e o agente indicar download manual,
    /// abre o download no navegador como fallback, para que a atualização nunca morra em silêncio.
    /// </summary>
    internal static async Task<(bool success, string message)> AtualizarAgora(UpdateInfo update)
    {
        // Only when the agent reports failure and asks for a manual download is the browser
        // opened; a plain failure just returns the message.
        var (sucesso, mensagem, baixarManual) = await Agent.InstalarAtualizacao();
        if (sucesso)
        {
            return (true, mensagem);
        }

        if (baixarManual)
        {
            StartUpdateDownload(update);
            return (false, $"{mensagem} Abrindo o download no navegador.");
        }

        return (false, mensagem);
    }

    /// <summary>Abre o instalador no navegador.</summary>
    internal static void StartUpdateDownload(UpdateInfo update)
    {
        try
        {
            // UseShellExecute is required so the URL opens in the default browser rather than
            // being treated as an executable path.
            Process.Start(new ProcessStartInfo(update.Url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log($"StartUpdateDownload: {ex.Message}");
        }
    }

    internal static void Log(string message)
    {
        try
        {
            // Logging can run before Main creates the state folder, so the folder is ensured on
            // every call.
            Directory.CreateDirectory(StateDir);
            File.AppendAllText(LogPath, $"{DateTime.Now:HH:mm:ss.fff} {message}{Environment.NewLine}");
        }
        catch
        {
            // Ignore logging failures.
        }
    }

    internal static IAgentGateway? Agent { get; private set; }

    internal static ObdaDorAccount? Account { get; private set; }

    internal static string PastaDeEstado => StateDir;

    private static void EnsureConnectionInfoExists()
    {
        // The installed identity wins over any local file, so a local ConnectionInfo.json is only
        // kept or created when the install directory offers no usable DeviceID.
        if (AdoptInstalledIdentity())
        {
            return;
        }

        // This relative path resolves against the state folder only because Main sets the working
        // directory before calling this.
        if (File.Exists("ConnectionInfo.json"))
        {
            return;
        }

        var info = new ConnectionInfo
        {
            Host = DefaultServerHost,
            OrganizationID = DefaultOrganizationId
        };

        // The new DeviceID comes from ConnectionInfo itself; the log line records whatever value
        // it generated.
        File.WriteAllText("ConnectionInfo.json", JsonSerializer.Serialize(info));
        Log($"EnsureConnectionInfoExists: created ConnectionInfo.json with new DeviceID={info.DeviceID}.");
    }

    /// <summary>
    /// Uma máquina tem um DeviceID só: adota o <c>ConnectionInfo.json</c> da pasta de instalação quando o
    /// DeviceID dele difere do local.
    /// </summary>
    private static bool AdoptInstalledIdentity()
    {
        try
        {
            var arquivoInstalado = Path.Combine(AppContext.BaseDirectory, "ConnectionInfo.json");
            if (!File.Exists(arquivoInstalado))
            {
                return false;
            }

            // A missing, empty or unreadable installed file returns false so the caller falls back
            // to the local file or a new one.
            var instalado = JsonSerializer.Deserialize<ConnectionInfo>(File.ReadAllText(arquivoInstalado));
            if (instalado is null || string.IsNullOrWhiteSpace(instalado.DeviceID))
            {
                return false;
            }

            if (File.Exists("ConnectionInfo.json"))
            {
                ConnectionInfo? local = null;
                try
                {
                    local = JsonSerializer.Deserialize<ConnectionInfo>(File.ReadAllText("ConnectionInfo.json"));
                }
                catch (JsonException)
                {
                    // A corrupt or empty local file is replaced by the installed one below.
                }
                // DeviceIDs are compared case-insensitively; a match leaves the local file
                // untouched.
                if (local is not null && string.Equals(local.DeviceID, instalado.DeviceID, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                Log($"AdoptInstalledIdentity: replacing local DeviceID={local?.DeviceID} with installed DeviceID={instalado.DeviceID}.");
            }
            else
            {
                Log($"AdoptInstalledIdentity: seeding from install dir, DeviceID={instalado.DeviceID}.");
            }

            // Overwrites the whole local file, so its host and organization are replaced along
            // with the DeviceID.
            File.Copy(arquivoInstalado, "ConnectionInfo.json", overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            Log($"AdoptInstalledIdentity failed: {ex}");
            return false;
        }
    }

    [STAThread]
    private static void Main(string[] args)
    {
        Log("Main started. args=[" + string.Join(" ", args) + "]");

        var startHidden = Array.Exists(args, arg => string.Equals(arg, StartHiddenSwitch, StringComparison.OrdinalIgnoreCase));
        // The link is read before the mutex check because both the second-instance path and the
        // first-instance path need it.
        var linkPedido = SessaoPorProtocolo.LinkNosArgumentos(args);

        using Mutex? singleInstanceMutex = new(initiallyOwned: true, SingleInstanceMutexName, out var createdNew);

        // A second launch never starts the host; it only signals the running instance and exits.
        if (!createdNew)
        {
            if (linkPedido is not null)
            {
                // Link de suporte clicado com o tray já aberto: entrega o pedido para a
                // instância em execução consumi-lo.
                Log("Another instance is running; handing it the session link.");
                try
                {
                    Directory.CreateDirectory(StateDir);
                    // The file must be written before the event is set, or the running instance
                    // could wake and find no link.
                    File.WriteAllText(SessaoPorProtocolo.CaminhoDoPedido(StateDir), linkPedido);
                    using var pedido = EventWaitHandle.OpenExisting(AbrirSessaoEventName);
                    pedido.Set();
                }
                catch (Exception ex)
                {
                    Log("Nao consegui entregar o link para a instancia em execucao: " + ex.Message);
                }

                return;
            }

            Log("Another instance is already running. Asking it to show itself.");
            try
            {
                using var existingEvent = EventWaitHandle.OpenExisting(ShowWindowEventName);
                existingEvent.Set();
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // The running instance has not published its event yet. Nothing else to do.
                Log("The running instance has not published its show-window event yet.");
            }
            return;
        }

        using var showWindowEvent = new EventWaitHandle(initialState: false, EventResetMode.AutoReset, ShowWindowEventName);
        using var abrirSessaoEvent = new EventWaitHandle(initialState: false, EventResetMode.AutoReset, AbrirSessaoEventName);

        Application.ThreadException += (_, e) =>
        {
            Log($"ThreadException: {e.Exception}");
            MessageBox.Show($"Erro (ThreadException):\n{e.Exception}", "ObdaDor Remotely - Erro");
        };

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            Log($"UnhandledException: {e.ExceptionObject}");
            MessageBox.Show($"Erro (UnhandledException):\n{e.ExceptionObject}", "ObdaDor Remotely - Erro");
        };

        try
        {
            // All mutable files (ConnectionInfo.json, tray-debug.log) live outside the install directory so they are writable
            // without administrator rights and survive reinstalls and updates.
            Directory.CreateDirectory(StateDir);
            // Everything after this relies on relative paths resolving inside the state folder.
            Directory.SetCurrentDirectory(StateDir);
            Log($"Working directory set to '{StateDir}'.");

            Account = new ObdaDorAccount(StateDir);

            // Must run before the host is built so the config service reads an existing
            // ConnectionInfo.json.
            EnsureConnectionInfoExists();

            ApplicationConfiguration.Initialize();
            Log("ApplicationConfiguration.Initialize() done.");

            var builder = Host.CreateDefaultBuilder();
            builder.ConfigureServices((_, s) =>
            {
                // The agent's registrations come first so the later IUpdater registration is the
                // one resolved.
                Remotely.Agent.Program.RegisterServices(s);

                // Sem atualização pelo SignalR do Remotely: o tray se atualiza pelo próprio agente.
                s.AddSingleton<IUpdater, NoOpUpdater>();
            });

            using var host = builder.Build();
            Log("Host built.");

            try
            {
                var config = host.Services.GetRequiredService<IConfigService>();
                // A warm-up failure is only logged; startup continues so the tray still appears.
                config.GetConnectionInfo();
                Log("ConfigService warmed up successfully.");
            }
            catch (Exception ex)
            {
                Log($"ConfigService warm-up failed: {ex}");
            }

            var adaptive = new AdaptiveAgentGateway(host);
            Agent = adaptive;
            var servicoInstalado = AgentGateway.IsServiceInstalled();
            IsServiceMode = servicoInstalado;
            Log($"Agent gateway: adaptive (servico instalado: {servicoInstalado}).");

            // Fire-and-forget: exceptions are caught inside so they never surface as unobserved
            // task errors.
            _ = Task.Run(async () =>
            {
                // Warm up the gateway in the background so the first request from the UI is fast.
                try { await adaptive.IsConnected(); Log("Gateway warm-up done."); }
                catch (Exception ex) { Log($"Gateway warm-up threw: {ex}"); }
            });

            // Pedido de suporte pelo link: grava para a instância consumir.
            if (linkPedido is not null)
            {
                try
                {
                    Directory.CreateDirectory(StateDir);
                    // Written before TrayAppContext is created so the pending link is already on
                    // disk when the tray starts.
                    File.WriteAllText(SessaoPorProtocolo.CaminhoDoPedido(StateDir), linkPedido);
                }
                catch (Exception ex)
                {
                    Log("Nao consegui registrar o link de sessao: " + ex.Message);
                }
            }

            // Pelo atalho inicial (--minimized) ou pelo link, o tray sobe sem abrir janela.
            var iniciarOculto = startHidden || linkPedido is not null;
            TrayAppContext trayContext = new(host.Services, iniciarOculto, showWindowEvent, abrirSessaoEvent);
            try
            {
                Log("TrayAppContext constructed. Entering Application.Run.");
                Application.Run(trayContext);
                Log("Application.Run returned (exiting).");

                // Stops hosted services only after the message loop ends, blocking until they
                // finish.
                host.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
            }
            finally
            {
                trayContext?.Dispose();
            }
        }
        catch (Exception ex)
        {
            Log($"FATAL in Main: {ex}");
            MessageBox.Show($"Erro fatal:\n{ex}", "ObdaDor Remotely - Erro");
        }
    }
}
