/*
 * Gives the tray three ways to reach the agent behind one interface. InProcessAgentGateway calls
 * agent services hosted in this process. ServiceAgentGateway sends one JSON line per call over a
 * named pipe to a separate service. AdaptiveAgentGateway runs Resolve before every call: it uses
 * the service while its pipe answers and tolerates a few missed probes. Otherwise it starts the
 * in-process host once and stays with it. AgentGateway holds the pipe probe, the installed check
 * and a fixed-mode factory.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Remotely.Agent.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Remotely.Agent.Tray
{
    internal class AdaptiveAgentGateway : IAgentGateway
    {
        /// <summary>
        /// Probe timeouts in ms: the first probe waits up to 8 s, every later one 1.5 s.
        /// </summary>
        private const int FirstProbeMs = 8000;
        private const int LaterProbeMs = 1500;
        /// <summary>
        /// While the service is in use, probing is skipped for 10 s after the last probe.
        /// </summary>
        private static readonly TimeSpan SettledProbeInterval = TimeSpan.FromSeconds(10.0);
        /// <summary>
        /// Consecutive failed probes tolerated while on the service; the fifth moves the gateway to
        /// the in-process host.
        /// </summary>
        private const int ProbeFailuresBeforeFallback = 5;
        private readonly IHost _host;
        private readonly IAgentGateway _inProcess;
        /// <summary>
        /// ServiceAgentGateway has no state; each of its calls opens its own pipe connection.
        /// </summary>
        private readonly IAgentGateway _service = new ServiceAgentGateway();
        private readonly SemaphoreSlim _startLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Once true it is never reset, so the gateway stays in-process for the rest of the run.
        /// </summary>
        private bool _hostStarted;
        private bool _probedOnce;
        private DateTime _lastProbeAt;
        private int _consecutiveProbeFailures;
        /// <summary>
        /// Static and publicly readable, so it holds the latest decision made by any instance.
        /// </summary>
        public static bool LastResolvedToService { get; private set; }

        public AdaptiveAgentGateway(IHost host)
        {
            _host = host;
            _inProcess = new InProcessAgentGateway(host.Services);
            _lastProbeAt = DateTime.MinValue;
        }

        /// <summary>
        /// Each operation resolves the target first, then forwards the call unchanged.
        /// </summary>
        public async Task<string> GetConnectCode() => await(await Resolve()).GetConnectCode();
        public async Task<string> RotateSessionPassword() => await(await Resolve()).RotateSessionPassword();
        public async Task<bool> SetUnattendedPassword(string password) => await(await Resolve()).SetUnattendedPassword(password);
        public async Task<(bool ok, string mensagem, bool atualizando)> InstalarAtualizacao() => await(await Resolve()).InstalarAtualizacao();
        public async Task<string> ProgressoDaAtualizacao() => await(await Resolve()).ProgressoDaAtualizacao();
        public async Task<bool> IsConnected() => await(await Resolve()).IsConnected();
        public async Task<IReadOnlyList<Remotely.Shared.Models.RemoteSessionInfo>> GetActiveSessions() => await(await Resolve()).GetActiveSessions();
        public async Task<bool> EndSession(string sessionId) => await(await Resolve()).EndSession(sessionId);
        public async Task<Remotely.Shared.Models.SessionChatState> GetChatState(long afterId) => await(await Resolve()).GetChatState(afterId);
        public async Task SendChat(string senderName, string text) => await(await Resolve()).SendChat(senderName, text);
        public async Task SetTyping(string senderName, bool isTyping) => await(await Resolve()).SetTyping(senderName, isTyping);

        private async Task<IAgentGateway> Resolve()
        {
            if (_hostStarted)
            {
                return _inProcess;
            }
            // Within 10 s of a probe that kept the service, no new probe runs. For example, calls
            // at 0 s, 4 s and 9 s probe once, and a call at 11 s probes again.
            if (LastResolvedToService && (DateTime.UtcNow - _lastProbeAt) < SettledProbeInterval)
            {
                return _service;
            }
            int timeout = (_probedOnce ? LaterProbeMs : FirstProbeMs);
            _probedOnce = true;
            _lastProbeAt = DateTime.UtcNow;
            // The blocking pipe connect runs on the thread pool, so the caller's thread is not
            // held for up to 8 s.
            if (await Task.Run(() => AgentGateway.IsServiceRunning(timeout)))
            {
                _consecutiveProbeFailures = 0;
                if (!LastResolvedToService)
                {
                    Program.Log("AdaptiveAgentGateway: using the LocalSystem service over IPC.");
                }
                LastResolvedToService = true;
                return _service;
            }
            _consecutiveProbeFailures++;
            // While on the service, failures 1 to 4 each log and keep the service, and the fifth
            // reaches the fallback below. If the service was never chosen, the first failure falls
            // back at once.
            if (LastResolvedToService && _consecutiveProbeFailures < ProbeFailuresBeforeFallback)
            {
                Program.Log($"AdaptiveAgentGateway: pipe did not answer ({_consecutiveProbeFailures}/{ProbeFailuresBeforeFallback}). Staying with the service.");
                return _service;
            }
            if (LastResolvedToService || !_hostStarted)
            {
                Program.Log(AgentGateway.IsServiceInstalled()
                    ? "AdaptiveAgentGateway: the service is installed but its pipe is not answering; hosting the agent here so the device still works."
                    : "AdaptiveAgentGateway: no service installed; hosting the agent here.");
            }
            LastResolvedToService = false;
            // If starting the host fails, the failure is only logged. _hostStarted stays false, so
            // the next call probes again.
            await EnsureInProcessStarted();
            return _inProcess;
        }

        private async Task EnsureInProcessStarted()
        {
            // Checked without the lock for the common case and again under it, so concurrent first
            // calls start the host only once.
            if (_hostStarted)
            {
                return;
            }
            await _startLock.WaitAsync();
            try
            {
                if (_hostStarted)
                {
                    return;
                }
                await _host.StartAsync(CancellationToken.None);
                Program.Log("AdaptiveAgentGateway: host started.");
                // Init is not awaited because its Connect keeps retrying until the server answers.
                // Awaiting it here would hold _startLock and stall every caller until then. Its
                // errors are only logged.
                _ = Task.Run(async delegate
                {
                    try
                    {
                        await Remotely.Agent.Program.Init(_host.Services);
                        Program.Log("AdaptiveAgentGateway: Agent.Program.Init completed.");
                    }
                    catch (Exception ex)
                    {
                        Program.Log($"AdaptiveAgentGateway: Agent.Program.Init threw: {ex}");
                    }
                });
                // Set only after StartAsync succeeds; a throwing start leaves it false, so a later
                // call retries.
                _hostStarted = true;
            }
            catch (Exception ex)
            {
                Program.Log($"AdaptiveAgentGateway: could not start the in-process host: {ex}");
            }
            finally
            {
                _startLock.Release();
            }
        }
    }

    internal static class AgentGateway
    {
        /// <summary>
        /// The service counts as running if a client connection to its pipe completes within the
        /// timeout. Any exception, the timeout included, means not running.
        /// </summary>
        public static bool IsServiceRunning(int timeoutMs = 1000)
        {
            try
            {
                using NamedPipeClientStream client = new NamedPipeClientStream(".", "zalrenia_tray", PipeDirection.InOut);
                client.Connect(timeoutMs);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool IsServiceInstalled()
        {
            try
            {
                // Off Windows there is no registry to check, so the answer is false.
                if (!OperatingSystem.IsWindows())
                {
                    return false;
                }
                using Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\ZalreNia");
                // Installed means the service's key exists under the machine's Services registry
                // key; the service's state is not checked.
                return key != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fixed choice with no probing: serviceMode false gives the in-process gateway over the
        /// given services, true gives the pipe gateway.
        /// </summary>
        public static IAgentGateway Create(IServiceProvider services, bool serviceMode)
        {
            if (!serviceMode)
            {
                return new InProcessAgentGateway(services);
            }
            return new ServiceAgentGateway();
        }
    }

    internal class InProcessAgentGateway : IAgentGateway
    {
        private readonly IServiceProvider _services;

        public InProcessAgentGateway(IServiceProvider services)
        {
            _services = services;
        }

        /// <summary>
        /// Resolved from the provider on each use; with singleton registrations this is the same
        /// instance every time.
        /// </summary>
        private IAgentHubConnection Connection => _services.GetRequiredService<IAgentHubConnection>();

        /// <summary>
        /// Returns the configured host, or empty if the settings cannot be read. The error is
        /// logged here, and the empty value is still passed on to the update.
        /// </summary>
        private string ServidorConfigurado()
        {
            try
            {
                IConfigService service = _services.GetRequiredService<IConfigService>();
                Remotely.Shared.Models.ConnectionInfo cfg = service.GetConnectionInfo();
                return cfg.Host ?? string.Empty;
            }
            catch (Exception ex)
            {
                Program.Log("InProcessAgentGateway: servidor desconhecido: " + ex.Message);
                return string.Empty;
            }
        }

        public Task<string> GetConnectCode() => Connection.GetConnectCode();
        public Task<string> RotateSessionPassword() => Connection.RotateSessionPassword();
        public Task<bool> SetUnattendedPassword(string password) => Connection.SetUnattendedPassword(password);

        /// <summary>
        /// Starts the download in the background and returns at once with ok true and atualizando
        /// false. Progress and the real outcome are read later through ProgressoDaAtualizacao.
        /// </summary>
        public async Task<(bool ok, string mensagem, bool atualizando)> InstalarAtualizacao()
        {
            string servidor = ServidorConfigurado();
            _ = Task.Run(async delegate
            {
                try
                {
                    await AtualizacaoAutomatica.InstalarAsync(servidor, Program.Log, null);
                }
                catch (Exception ex)
                {
                    Program.Log("InstalarAtualizacao: " + ex.Message);
                }
            });
            return (ok: true, mensagem: "Baixando a atualização...", atualizando: false);
        }

        public Task<string> ProgressoDaAtualizacao()
        {
            // Serialized with default System.Text.Json settings, so property names keep their C#
            // casing (Fase, Porcento, Terminou, Ok, Mensagem).
            return Task.FromResult(System.Text.Json.JsonSerializer.Serialize(AtualizacaoAutomatica.ProgressoAtual));
        }

        public Task<bool> IsConnected() => Task.FromResult(Connection.IsConnected);

        private IRemoteSessionRegistry Registry => _services.GetRequiredService<IRemoteSessionRegistry>();

        public Task<IReadOnlyList<Remotely.Shared.Models.RemoteSessionInfo>> GetActiveSessions() => Task.FromResult(Registry.GetActive());

        /// <summary>
        /// The server is told first; if that call throws, for example before any connection exists,
        /// the local entry stays. The result reports whether the session was listed locally.
        /// </summary>
        public async Task<bool> EndSession(string sessionId)
        {
            await Connection.EndRemoteControlSession(sessionId);
            return Registry.End(sessionId);
        }

        private ISessionChatStore ChatStore => _services.GetRequiredService<ISessionChatStore>();

        public Task<Remotely.Shared.Models.SessionChatState> GetChatState(long afterId)
        {
            IReadOnlyList<Remotely.Shared.Models.SessionChatMessage> snapshot = ChatStore.GetSince(afterId);
            Remotely.Shared.Models.SessionChatState result = new Remotely.Shared.Models.SessionChatState
            {
                Messages = new List<Remotely.Shared.Models.SessionChatMessage>(snapshot)
            };
            // Typing marks stored under this machine's name are left out of the list.
            result.Typing = new List<string>(ChatStore.GetTyping(Environment.MachineName));
            return Task.FromResult(result);
        }

        public Task SendChat(string senderName, string text)
        {
            // isMe false marks a line from the local user. The store then raises
            // LocalMessageAdded, which makes AgentHubConnection relay the line to the hub.
            ChatStore.Add(senderName, isMe: false, text);
            return Task.CompletedTask;
        }

        public async Task SetTyping(string senderName, bool isTyping)
        {
            // Recorded locally before broadcasting, so the local mark stays even if the hub call
            // throws.
            ChatStore.SetTyping(senderName, isTyping);
            await Connection.BroadcastChatTyping(senderName, isTyping);
        }
    }

    internal class ServiceAgentGateway : IAgentGateway
    {
        /// <summary>
        /// An empty answer falls back to ConnectCode.txt next to this executable. The answer is
        /// empty when the service failed, did not reply or has no code yet.
        /// </summary>
        public async Task<string> GetConnectCode()
        {
            string result = await Invoke("GetConnectCode");
            return string.IsNullOrWhiteSpace(result) ? ReadPublishedConnectCode() : result;
        }
        public Task<string> RotateSessionPassword() => Invoke("RotateSessionPassword");
        /// <summary>
        /// A missing reply counts as failure.
        /// </summary>
        public async Task<bool> SetUnattendedPassword(string password) => (await InvokeRaw("SetUnattendedPassword", password))?.Success ?? false;

        public async Task<(bool ok, string mensagem, bool atualizando)> InstalarAtualizacao()
        {
            TrayIpcResponse response = await InvokeRaw("InstallUpdate");
            if (response == null)
            {
                // With no reply the result is not ok but still flagged atualizando. With a reply,
                // atualizando is simply the inverse of Success.
                return (ok: false, mensagem: "O serviço do ObdaDor Remotely não respondeu.", atualizando: true);
            }
            return (ok: response.Success, mensagem: response.Value ?? string.Empty, atualizando: !response.Success);
        }

        public Task<string> ProgressoDaAtualizacao() => Invoke("GetUpdateProgress");
        public async Task<bool> IsConnected()
        {
            string raw = await Invoke("IsConnected");
            // Only a reply that parses as true counts as connected; an empty or unparsable value
            // gives false.
            return bool.TryParse(raw, out bool value) && value;
        }

        public async Task<IReadOnlyList<Remotely.Shared.Models.RemoteSessionInfo>> GetActiveSessions()
        {
            string json = await Invoke("GetActiveSessions");
            // An empty value means failure or no reply and maps to an empty list, as does JSON
            // that fails to parse.
            if (string.IsNullOrWhiteSpace(json))
            {
                return Array.Empty<Remotely.Shared.Models.RemoteSessionInfo>();
            }
            try
            {
                return System.Text.Json.JsonSerializer.Deserialize<List<Remotely.Shared.Models.RemoteSessionInfo>>(json) ?? new List<Remotely.Shared.Models.RemoteSessionInfo>();
            }
            catch (Exception ex)
            {
                Program.Log("AgentGateway: could not read the session list: " + ex.Message);
                return Array.Empty<Remotely.Shared.Models.RemoteSessionInfo>();
            }
        }

        public async Task<bool> EndSession(string sessionId) => (await InvokeRaw("EndSession", sessionId))?.Success ?? false;

        public async Task<Remotely.Shared.Models.SessionChatState> GetChatState(long afterId)
        {
            // afterId is sent as its decimal text, so 42 becomes "42".
            string json = await Invoke("GetChatState", $"{afterId}");
            if (string.IsNullOrWhiteSpace(json))
            {
                return new Remotely.Shared.Models.SessionChatState();
            }
            try
            {
                return System.Text.Json.JsonSerializer.Deserialize<Remotely.Shared.Models.SessionChatState>(json) ?? new Remotely.Shared.Models.SessionChatState();
            }
            catch (Exception ex)
            {
                Program.Log("AgentGateway: could not read the chat log: " + ex.Message);
                return new Remotely.Shared.Models.SessionChatState();
            }
        }

        public Task SendChat(string senderName, string text)
        {
            // The argument joins sender and text with |, so "PC1" and "oi" become "PC1|oi"; the
            // reply is ignored.
            return InvokeRaw("SendChat", senderName + "|" + text);
        }

        public Task SetTyping(string senderName, bool isTyping)
        {
            // The flag is encoded as 1 or 0 after the |, so "PC1" typing becomes "PC1|1".
            return InvokeRaw("SetTyping", senderName + "|" + (isTyping ? "1" : "0"));
        }

        private static string ReadPublishedConnectCode()
        {
            try
            {
                string path = Path.Combine(AppContext.BaseDirectory, "ConnectCode.txt");
                if (!File.Exists(path))
                {
                    return string.Empty;
                }
                // Surrounding whitespace, including a trailing newline, is trimmed from the
                // published code.
                return File.ReadAllText(path).Trim();
            }
            catch (Exception ex)
            {
                Program.Log("AgentGateway: could not read the published connect code: " + ex.Message);
                return string.Empty;
            }
        }

        private static async Task<string> Invoke(string operation, string argument = null)
        {
            TrayIpcResponse response = await InvokeRaw(operation, argument);
            // A missing reply and Success false both collapse to an empty string, so callers
            // cannot tell them apart.
            return response?.Success == true ? response.Value : string.Empty;
        }

        /// <summary>
        /// Reply wait per operation: 15 minutes for InstallUpdate, 15 s for everything else.
        /// </summary>
        private static TimeSpan EsperaDaResposta(string operation)
        {
            if (operation != "InstallUpdate")
            {
                return TimeSpan.FromSeconds(15.0);
            }
            return TimeSpan.FromMinutes(15.0);
        }

        /// <summary>
        /// Each call opens a fresh pipe connection, allows up to 5 s to connect, writes one JSON
        /// request line and reads one reply line within the operation's wait. A blank reply or any
        /// exception, a timeout included, is logged and yields null.
        /// </summary>
        private static async Task<TrayIpcResponse> InvokeRaw(string operation, string argument = null)
        {
            try
            {
                using NamedPipeClientStream client = new NamedPipeClientStream(".", "zalrenia_tray", PipeDirection.InOut, PipeOptions.Asynchronous);
                using CancellationTokenSource connectCts = new CancellationTokenSource(TimeSpan.FromSeconds(5.0));
                await client.ConnectAsync(connectCts.Token);
                using StreamWriter writer = new StreamWriter(client, new UTF8Encoding(false), 1024, leaveOpen: true)
                {
                    AutoFlush = true
                };
                using StreamReader reader = new StreamReader(client, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, 1024, leaveOpen: true);
                TrayIpcRequest request = new TrayIpcRequest
                {
                    Operation = operation,
                    Argument = argument
                };
                // The writer uses UTF-8 without a BOM and AutoFlush, so this line reaches the
                // service as plain JSON before the read below starts waiting.
                await writer.WriteLineAsync(System.Text.Json.JsonSerializer.Serialize(request));
                using CancellationTokenSource readCts = new CancellationTokenSource(EsperaDaResposta(operation));
                // If the wait runs out, readCts cancels the read, and the cancellation lands in
                // the catch as a failure.
                string raw = await reader.ReadLineAsync(readCts.Token);
                if (string.IsNullOrWhiteSpace(raw))
                {
                    return null;
                }
                return System.Text.Json.JsonSerializer.Deserialize<TrayIpcResponse>(raw);
            }
            catch (Exception ex)
            {
                Program.Log("AgentGateway: IPC call '" + operation + "' failed: " + ex.Message);
                return null;
            }
        }
    }
}
