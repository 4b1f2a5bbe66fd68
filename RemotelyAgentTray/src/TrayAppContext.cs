/*
 * Runs the agent's tray interface as a Windows Forms application context: a notify icon with a
 * context menu, and two UI timers that poll Program.Agent. One timer fetches the connect code and
 * chat messages every 3 s, the other fetches the active sessions every second. Wait handles passed
 * to the constructor are watched on thread-pool threads, and their callbacks reach the UI thread
 * through a hidden Control whose handle is forced during construction. A single update check
 * starts from the constructor. It stores its result in Program.PendingUpdate and either shows an
 * invite dialog or, when started hidden with no main window yet, shows a toast and keeps the
 * invite until the window is first opened. ExitThreadCore unregisters the waits and disposes the
 * timers, the icon and any created main window.
 */
using Microsoft.Extensions.DependencyInjection;
using Remotely.Agent.Services;
using Remotely.Shared.Models;
using System.Drawing;
using System.Media;
using System.Text.Json;
using WinUI = CommunityToolkit.WinUI.Notifications;

namespace Remotely.Agent.Tray;

internal class TrayAppContext : ApplicationContext
{
    private readonly IServiceProvider _services;
    private readonly NotifyIcon _notifyIcon;
    private readonly System.Windows.Forms.Timer _pollTimer;
    /// <summary>
    /// Ticks every second, three times as often as _pollTimer, and is guarded by
    /// _refreshingSessions so slow calls never overlap.
    /// </summary>
    private readonly System.Windows.Forms.Timer _sessionsTimer = new() { Interval = 1000 };
    /// <summary>
    /// Read and written only in _sessionsTimer ticks, which run on the UI thread, so a plain bool
    /// is enough to skip overlapping refreshes.
    /// </summary>
    private bool _refreshingSessions;
    /// <summary>
    /// Cursor of the highest chat message id already announced; it starts at 0, so the first poll
    /// asks from the beginning.
    /// </summary>
    private long _lastChatId;
    /// <summary>
    /// Stays uncreated when started hidden; IsValueCreated is checked elsewhere so that inspecting
    /// the window never forces its creation.
    /// </summary>
    private readonly Lazy<MainWindow> _mainWindow;
    private readonly Lazy<SessionsWindow> _sessionsWindow = new(() => new SessionsWindow());
    /// <summary>
    /// Session ids from the previous refresh, compared ordinally with each new poll to count who
    /// joined and who left.
    /// </summary>
    private readonly HashSet<string> _knownSessionIds = new(StringComparer.Ordinal);
    private readonly bool _startedHidden;
    /// <summary>
    /// One-shot action for the next balloon click; the click handler takes and clears it, and null
    /// means the default of opening the sessions window's chat.
    /// </summary>
    private Action? _aoClicarNoBalao;
    /// <summary>
    /// Update whose invite was held back while the app ran hidden; ShowMainWindow consumes it once.
    /// </summary>
    private UpdateInfo? _avisoDeAtualizacaoAdiado;
    private readonly LanDiscoveryService _lanDiscovery = new();
    /// <summary>
    /// Kept so ExitThreadCore can unregister the thread-pool waits.
    /// </summary>
    private readonly System.Threading.RegisteredWaitHandle? _showWindowWait;
    private readonly System.Threading.RegisteredWaitHandle? _abrirSessaoWait;
    /// <summary>
    /// Empty until the first non-blank code arrives; that empty-to-set transition is what starts
    /// LAN discovery.
    /// </summary>
    private string _connectCode = string.Empty;
    /// <summary>
    /// Never shown; it exists only so BeginInvoke can post work from other threads onto the thread
    /// that created its handle.
    /// </summary>
    private readonly Control _uiMarshal = new();

    public TrayAppContext(IServiceProvider services, bool startHidden, System.Threading.WaitHandle showWindowSignal, System.Threading.WaitHandle? abrirSessaoSignal = null)
    {
        _services = services;
        _startedHidden = startHidden;

        Program.Log("TrayAppContext: creating NotifyIcon.");
        // The main window shares _lanDiscovery with this class, which starts it once a code is
        // known.
        _mainWindow = new Lazy<MainWindow>(() => new MainWindow(_services, _lanDiscovery));

        _notifyIcon = new NotifyIcon
        {
            Icon = LoadAppIcon(),
            Text = "ObdaDor Remotely - conectando...",
            Visible = true,
            ContextMenuStrip = BuildMenu()
        };
        Program.Log($"TrayAppContext: NotifyIcon created. Visible={_notifyIcon.Visible}.");

        _notifyIcon.BalloonTipClicked += (_, _) =>
        {
            // Clearing before running means a later balloon that sets no action cannot replay an
            // old one.
            var acao = _aoClicarNoBalao;
            _aoClicarNoBalao = null;
            if (acao is not null)
            {
                acao();
                return;
            }
            ShowSessionsWindow();
            _sessionsWindow.Value.OpenChat();
        };

        // Lets other code raise a balloon from any thread: BeginInvoke posts the update to the UI
        // thread, and a failure to post is only logged.
        Program.MostrarBalao = (titulo, texto, aoClicar) =>
        {
            try
            {
                _uiMarshal.BeginInvoke(() =>
                {
                    _aoClicarNoBalao = aoClicar;
                    _notifyIcon.BalloonTipTitle = titulo;
                    _notifyIcon.BalloonTipText = texto;
                    _notifyIcon.ShowBalloonTip(6000);
                });
            }
            catch (Exception ex)
            {
                Program.Log("MostrarBalao: " + ex.Message);
            }
        };

        // Single and double left clicks both go through ShowMainWindow, which queues its work on
        // the UI thread.
        _notifyIcon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                ShowMainWindow();
            }
        };
        _notifyIcon.MouseDoubleClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                ShowMainWindow();
            }
        };

        _pollTimer = new System.Windows.Forms.Timer { Interval = 3000 };
        // Timer ticks keep firing while these awaits are pending, so two polls can overlap;
        // RefreshChatNotifications re-reads its cursor for that reason.
        _pollTimer.Tick += async (_, _) =>
        {
            await RefreshConnectCode();
            await RefreshChatNotifications();
        };
        _pollTimer.Start();

        // A lista de sessões é atualizada a cada segundo, mais rápido que o
        // code/chat (a cada 3 s).
        _sessionsTimer.Tick += async (_, _) =>
        {
            // Um refresh por vez: se o ciclo anterior ainda está no ar, pula
            // este tick em vez de empilhar chamadas.
            if (_refreshingSessions)
            {
                return;
            }
            // Set before the await and cleared in finally, so even an exception cannot leave later
            // ticks skipped forever.
            _refreshingSessions = true;
            try
            {
                await RefreshActiveSessions();
            }
            finally
            {
                _refreshingSessions = false;
            }
        };
        _sessionsTimer.Start();

        // This has to happen before the waits are registered: a signal arriving without a handle
        // would make ShowMainWindow return without doing anything.
        _ = _uiMarshal.Handle; // Force the control's handle creation now, on this (UI) thread.
        // A timeout of -1 waits indefinitely, and executeOnlyOnce false keeps the registration
        // alive, so every signal opens the window again; the callback runs on a pool thread.
        _showWindowWait = ThreadPool.RegisterWaitForSingleObject(showWindowSignal, (_, _) => ShowMainWindow(), null, -1, executeOnlyOnce: false);

        if (abrirSessaoSignal is not null)
        {
            // Same pattern for link-opened sessions; AbrirSessaoPendente posts the viewer through
            // _uiMarshal when called from here.
            _abrirSessaoWait = ThreadPool.RegisterWaitForSingleObject(abrirSessaoSignal, (_, _) => AbrirSessaoPendente(), null, -1, executeOnlyOnce: false);
        }

        // Abre já a conexão pedida por link, se houver uma pendente.
        AbrirSessaoPendente();

        // Iniciado escondido, a janela principal fica fechada.
        if (startHidden)
        {
            Program.Log("TrayAppContext: iniciado escondido na bandeja.");
        }
        else
        {
            _mainWindow.Value.ShowAndFocus();
        }
        Program.Log("TrayAppContext: poll timer started.");

        // Not awaited; CheckForUpdateAsync catches and logs its own exceptions.
        _ = CheckForUpdateAsync();
    }

    /// <summary>
    /// A missing host becomes an empty string, which makes UpdateChecker return null, so
    /// PendingUpdate is cleared.
    /// </summary>
    private async Task CheckForUpdateAsync()
    {
        try
        {
            var configService = _services.GetRequiredService<IConfigService>();
            var connectionInfo = configService.GetConnectionInfo();
            var update = await UpdateChecker.CheckForUpdateAsync(connectionInfo.Host ?? string.Empty);

            if (update is null)
            {
                Program.Log("CheckForUpdateAsync: no update available.");
                // PendingUpdate is reset on every check, so an update found earlier does not
                // linger once the server stops offering one.
                Program.PendingUpdate = null;
                return;
            }

            Program.Log($"CheckForUpdateAsync: update available, version={update.Version}, required={update.Required}.");
            Program.PendingUpdate = update;
            // Published and pushed to an open window before the dismissal check, so even a
            // dismissed voluntary version still appears in the window.
            NotifyWindowOfUpdate(update);

            // Atualização voluntária já dispensada: não insistir. Obrigatória
            // nunca passa por aqui.
            if (!update.Required
                && string.Equals(LocalStore.GetDismissedUpdateVersion(), update.Version, StringComparison.OrdinalIgnoreCase))
            {
                Program.Log("CheckForUpdateAsync: versão dispensada pela pessoa; sem caixa de diálogo.");
                return;
            }

            // Janela principal ainda não criada: adia o convite e avisa pela bandeja.
            if (_startedHidden && !_mainWindow.IsValueCreated)
            {
                _avisoDeAtualizacaoAdiado = update;
                MostrarAvisoDeAtualizacaoNaBandeja(update);
                return;
            }

            MostrarConviteDeAtualizacao(update);
        }
        catch (Exception error)
        {
            Program.Log($"CheckForUpdateAsync: exception: {error}");
        }
    }

    private void MostrarConviteDeAtualizacao(UpdateInfo update)
    {
        using var dialog = new UpdateDialog(update, UpdateChecker.CurrentVersion.ToString(3));
        if (dialog.ShowDialog() == DialogResult.OK)
        {
            _ = AtualizarAgoraAsync(update);
        }
        else if (dialog.DontRemind)
        {
            LocalStore.SetDismissedUpdateVersion(update.Version);
            Program.Log($"CheckForUpdateAsync: {update.Version} dispensada a pedido da pessoa.");
        }
    }

    private async Task AtualizarAgoraAsync(UpdateInfo update)
    {
        // Program.AtualizarAgora reports whether the update started, plus a message used in either
        // outcome.
        var (iniciou, resultado) = await Program.AtualizarAgora(update);
        if (iniciou)
        {
            // A null click action means a click on this balloon falls back to opening the sessions
            // chat.
            Program.MostrarBalao?.Invoke(
                "Atualizando o ObdaDor Remotely",
                resultado + " O aplicativo vai fechar e voltar sozinho.",
                null);
        }
        else
        {
            MessageBox.Show(resultado, "Atualização", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// Toast-only notice: unlike ShowMyIdBalloon, a failure here is logged with no balloon
    /// fallback. The wording depends on Required, and the logo is added only if the PNG ships
    /// beside the executable.
    /// </summary>
    private void MostrarAvisoDeAtualizacaoNaBandeja(UpdateInfo update)
    {
        try
        {
            var iconPath = Path.Combine(AppContext.BaseDirectory, "obdador-remote-access.png");
            var toast = new WinUI.ToastContentBuilder()
                .AddText("ObdaDor Remotely")
                .AddText(
                    update.Required
                        ? "Atualização obrigatória disponível: versão " + update.Version + "."
                        : "Nova versão disponível: " + update.Version + ".");

            if (File.Exists(iconPath))
            {
                toast.AddAppLogoOverride(new Uri(iconPath), WinUI.ToastGenericAppLogoCrop.Circle);
            }

            toast.Show();
        }
        catch (Exception error)
        {
            Program.Log("MostrarAvisoDeAtualizacaoNaBandeja: " + error.Message);
        }
    }

    private void NotifyWindowOfUpdate(UpdateInfo update)
    {
        // A window that does not exist yet is left alone; it is never created just to receive the
        // notice.
        if (!_mainWindow.IsValueCreated)
        {
            return;
        }

        try
        {
            // Posted rather than called directly because the check may finish off the UI thread.
            _uiMarshal.BeginInvoke(() => _mainWindow.Value.PushUpdateAvailable(update));
        }
        catch (Exception error)
        {
            Program.Log("NotifyWindowOfUpdate: " + error.Message);
        }
    }

    /// <summary>
    /// The Name values are the keys that RefreshConnectCode and RefreshActiveSessions use to find
    /// and relabel the items later.
    /// </summary>
    private ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip();

        // Clicking the ID line also copies it, just like the copy item.
        var idItem = new ToolStripMenuItem("Seu ID: (conectando...)") { Name = "IdItem" };
        idItem.Click += (_, _) => CopyConnectCodeToClipboard();
        menu.Items.Add(idItem);

        // Disabled until RefreshConnectCode receives the first non-blank code.
        var copyItem = new ToolStripMenuItem("Copiar ID") { Name = "CopyItem", Enabled = false };
        copyItem.Click += (_, _) => CopyConnectCodeToClipboard();
        menu.Items.Add(copyItem);

        menu.Items.Add(new ToolStripSeparator());

        var sessionsItem = new ToolStripMenuItem("Conexões ativas...") { Name = "SessionsItem" };
        sessionsItem.Click += (_, _) => ShowSessionsWindow();
        menu.Items.Add(sessionsItem);

        menu.Items.Add(new ToolStripSeparator());

        var passwordItem = new ToolStripMenuItem("Configurar senha de acesso não supervisionado...");
        passwordItem.Click += async (_, _) => await ConfigureUnattendedPassword();
        menu.Items.Add(passwordItem);

        menu.Items.Add(new ToolStripSeparator());

        var exitItem = new ToolStripMenuItem("Sair");
        // ExitThread ends the message loop through ExitThreadCore, which does the cleanup.
        exitItem.Click += (_, _) => ExitThread();
        menu.Items.Add(exitItem);

        return menu;
    }

    // Abre a conexão que alguém pediu por um link. O pedido fica num arquivo
    // em disco, lido e apagado aqui.
    private void AbrirSessaoPendente()
    {
        string raw;
        var pedido = SessaoPorProtocolo.CaminhoDoPedido(Program.PastaDeEstado);
        try
        {
            if (!File.Exists(pedido))
            {
                return;
            }
            // Reading and deleting inside one try consumes each request once. If the delete
            // throws, the method returns without opening anything and the file stays for the next
            // signal.
            raw = File.ReadAllText(pedido).Trim();
            File.Delete(pedido);
        }
        catch (Exception error)
        {
            Program.Log("AbrirSessaoPendente: nao consegui ler o pedido: " + error.Message);
            return;
        }
        // The file is already gone at this point, so an invalid link is dropped for good, not
        // retried.
        var parsed = SessaoPorProtocolo.Interpretar(raw);
        if (parsed is null)
        {
            Program.Log("AbrirSessaoPendente: link invalido ou incompleto; ignorado.");
            return;
        }

        try
        {
            Action abrir = () =>
            {
                var viewer = new ViewerWindow(parsed.Host, parsed.SessionId, parsed.AccessKey, string.Empty, parsed.Titulo, parsed.JaAutorizado);
                viewer.Show();
                viewer.BringToFront();
                viewer.Activate();
            };
            // The icon is built without a container, so the viewer is normally posted through
            // _uiMarshal; this also lets the method run from the thread-pool wait callback.
            if (_notifyIcon.Container is not null)
            {
                abrir();
            }
            else
            {
                _uiMarshal.BeginInvoke(abrir);
            }
            Program.Log("AbrirSessaoPendente: sessao " + parsed.SessionId + " aberta pelo link.");
        }
        catch (Exception error)
        {
            Program.Log($"AbrirSessaoPendente: falha ao abrir a sessao: {error}");
        }
    }

    /// <summary>
    /// Safe to call from any thread: it checks the marshal control and posts all window work to the
    /// UI thread.
    /// </summary>
    private void ShowMainWindow()
    {
        // Returns silently before the handle exists or after ExitThreadCore has disposed the
        // control, which can happen when a wait callback races shutdown.
        if (!_uiMarshal.IsHandleCreated || _uiMarshal.IsDisposed)
        {
            return;
        }

        try
        {
            _uiMarshal.BeginInvoke(() =>
            {
                var window = _mainWindow.Value;
                window.ShowAndFocus();

                // A checagem de atualização pode ter acabado antes de esta janela
                // existir: reempurrar aqui cobre qualquer ordem entre a checagem
                // e a pessoa abrir a janela.
                var avisoAdiado = _avisoDeAtualizacaoAdiado;
                // Cleared before use, so the stored invite is shown once, on the first open after
                // it was deferred.
                if (avisoAdiado is not null)
                {
                    _avisoDeAtualizacaoAdiado = null;
                    window.PushUpdateAvailable(avisoAdiado);
                    MostrarConviteDeAtualizacao(avisoAdiado);
                }
            });
        }
        catch (Exception error)
        {
            Program.Log("ShowMainWindow: " + error.Message);
        }
    }

    /// <summary>
    /// Every caller in this class runs on the UI thread (menu, balloon clicks, timer ticks), so no
    /// marshalling is needed here.
    /// </summary>
    private void ShowSessionsWindow()
    {
        var window = _sessionsWindow.Value;
        window.Show();
        // Restores a minimized window before bringing it forward.
        window.WindowState = FormWindowState.Normal;
        window.BringToFront();
        window.Activate();
    }

    /// <summary>
    /// Only messages with FromOperator set and IsSystem unset raise a balloon, and only the newest
    /// of them. Cursor example: at 10, returned ids 11, 12 and 13 move it to 13, and the next poll
    /// asks from 13.
    /// </summary>
    private async Task RefreshChatNotifications()
    {
        try
        {
            var state = await Program.Agent.GetChatState(_lastChatId);
            // A poll that overlapped another reads the cursor again after its await, so the
            // messages the other one announced are not announced twice.
            var messages = state.Messages.Where(x => x.Id > _lastChatId).ToList();
            if (messages.Count == 0)
            {
                return;
            }

            // Takes the id of the last message in the returned order, so it assumes the server
            // lists messages in ascending id order.
            _lastChatId = messages[messages.Count - 1].Id;

            var latestFromClient = messages.LastOrDefault(x => x.FromOperator && !x.IsSystem);
            if (latestFromClient is null)
            {
                return;
            }

            // Called before any click, so the chat is opened as soon as such a message arrives.
            _sessionsWindow.Value.OpenChat();

            _aoClicarNoBalao = () =>
            {
                ShowSessionsWindow();
                _sessionsWindow.Value.OpenChat();
            };

            _notifyIcon.BalloonTipTitle = "Mensagem de " + latestFromClient.SenderName;
            // Long text is cut to 117 characters plus an ellipsis, 120 in total: a 200-character
            // message shows its first 117.
            _notifyIcon.BalloonTipText = latestFromClient.Text.Length > 120
                ? latestFromClient.Text[..117] + "..."
                : latestFromClient.Text;
            _notifyIcon.ShowBalloonTip(6000);
            SystemSounds.Asterisk.Play();
        }
        catch (Exception ex)
        {
            Program.Log($"RefreshChatNotifications: exception: {ex}");
        }
    }

    /// <summary>
    /// Diffs each poll against the previous id set. Example: known {A, B} and current {B, C} give
    /// added [C], removedCount 1, and the log line "+1 -1 = 2". On the first poll everything counts
    /// as added.
    /// </summary>
    private async Task RefreshActiveSessions()
    {
        try
        {
            var sessions = await Program.Agent.GetActiveSessions();
            var total = sessions.Count;

            var currentIds = sessions.Select(x => x.SessionId).ToHashSet(StringComparer.Ordinal);
            var added = sessions.Where(x => !_knownSessionIds.Contains(x.SessionId)).ToList();
            // Computed before _knownSessionIds is replaced below, since afterwards the diff would
            // always be zero.
            var removedCount = _knownSessionIds.Count(id => !currentIds.Contains(id));

            // Log só quando houver mudança de conjunto (entrou/saiu), para não
            // poluir o log a cada tick de 1 s sem acontecer nada.
            if (added.Count > 0 || removedCount > 0)
            {
                Program.Log($"RefreshActiveSessions: +{added.Count} -{removedCount} = {total} " +
                    $"[{string.Join(", ", sessions.Select(x => x.RequesterName))}]");
            }

            // Found by the Name given in BuildMenu; if the item is missing, the label update is
            // skipped.
            var sessionsItem = _notifyIcon.ContextMenuStrip?.Items["SessionsItem"] as ToolStripMenuItem;
            if (sessionsItem is not null)
            {
                sessionsItem.Text = total switch
                {
                    0 => "Conexões ativas...",
                    1 => "Conexões ativas (1)...",
                    _ => $"Conexões ativas ({total})...",
                };
            }

            // Replaced wholesale, so the set always mirrors the latest poll, including shrinking
            // to empty.
            _knownSessionIds.Clear();
            foreach (var id in currentIds)
            {
                _knownSessionIds.Add(id);
            }

            // With several joins in one tick, the balloon names only the last one added and the
            // sessions window is brought up.
            if (added.Count > 0)
            {
                var latest = added[added.Count - 1];

                _notifyIcon.BalloonTipTitle = "Alguém se conectou";
                _notifyIcon.BalloonTipText = latest.RequesterName + " está acessando este computador.";
                _notifyIcon.ShowBalloonTip(5000);

                ShowSessionsWindow();
            }

            // The sessions window refreshes only when it already exists and the set changed; it is
            // not created just to refresh.
            if (added.Count > 0 || removedCount > 0)
            {
                if (_sessionsWindow.IsValueCreated)
                {
                    await _sessionsWindow.Value.RefreshSessions();
                }
            }
        }
        catch (Exception ex)
        {
            Program.Log($"RefreshActiveSessions: exception: {ex}");
        }
    }

    /// <summary>
    /// Blank codes are ignored and the previous code is kept. A new code updates the tooltip, the
    /// menu and the toast, and the first one also starts LAN discovery.
    /// </summary>
    private async Task RefreshConnectCode()
    {
        try
        {
            var code = await Program.Agent.GetConnectCode();
            // Logged on every poll, every 3 s, even when the code has not changed.
            Program.Log($"RefreshConnectCode: got code='{code}'.");

            if (!string.IsNullOrWhiteSpace(code) && code != _connectCode)
            {
                var wasEmpty = string.IsNullOrEmpty(_connectCode);
                _connectCode = code;
                var formatted = FormatConnectCode(code);

                if (wasEmpty)
                {
                    // Started only once. It is given a delegate that reads _connectCode, so later
                    // code changes reach discovery without a restart.
                    _lanDiscovery.Start(() => Environment.MachineName, () => _connectCode);
                }

                // The tooltip carries the grouped form, while the clipboard copy uses the raw
                // code.
                _notifyIcon.Text = $"ObdaDor Remotely\nSeu ID: {formatted}";

                var idItem = _notifyIcon.ContextMenuStrip?.Items["IdItem"] as ToolStripMenuItem;
                if (idItem is not null)
                {
                    idItem.Text = $"Seu ID: {formatted}";
                }

                var copyItem = _notifyIcon.ContextMenuStrip?.Items["CopyItem"] as ToolStripMenuItem;
                if (copyItem is not null)
                {
                    copyItem.Enabled = true;
                }

                ShowMyIdBalloon();
            }
        }
        catch (Exception ex)
        {
            Program.Log($"RefreshConnectCode: exception: {ex}");
        }
    }

    /// <summary>
    /// Menu clicks run on the UI thread, which the clipboard call needs. For 1.5 s the tooltip
    /// shows a copied notice, then a one-shot timer restores it from the current code and disposes
    /// itself.
    /// </summary>
    private void CopyConnectCodeToClipboard()
    {
        if (string.IsNullOrWhiteSpace(_connectCode))
        {
            return;
        }

        Clipboard.SetText(_connectCode);
        _notifyIcon.Text = "ObdaDor Remotely\nID copiado!";

        var resetTimer = new System.Windows.Forms.Timer { Interval = 1500 };
        resetTimer.Tick += (_, _) =>
        {
            _notifyIcon.Text = $"ObdaDor Remotely\nSeu ID: {FormatConnectCode(_connectCode)}";
            resetTimer.Stop();
            resetTimer.Dispose();
        };
        resetTimer.Start();
    }

    // Aviso informativo (toast, com balão como reserva) que mostra o ID no
    // padrão amigável.
    private void ShowMyIdBalloon()
    {
        if (string.IsNullOrWhiteSpace(_connectCode))
        {
            return;
        }

        try
        {
            var iconPath = Path.Combine(AppContext.BaseDirectory, "obdador-remote-access.png");

            var toast = new WinUI.ToastContentBuilder()
                .AddText("ObdaDor Remotely")
                .AddText("Seu ID: " + FormatConnectCode(_connectCode));

            if (File.Exists(iconPath))
            {
                toast.AddAppLogoOverride(new Uri(iconPath), WinUI.ToastGenericAppLogoCrop.Circle);
            }

            toast.Show();
        }
        catch (Exception error)
        {
            // The balloon reuses the same formatted code, shown for 4 s.
            Program.Log($"ShowMyIdBalloon: toast failed, falling back to balloon: {error}");
            _notifyIcon.BalloonTipTitle = "ObdaDor Remotely";
            _notifyIcon.BalloonTipText = "Seu ID: " + FormatConnectCode(_connectCode);
            _notifyIcon.ShowBalloonTip(4000);
        }
    }

    /// <summary>
    /// The password is sent exactly as typed; an empty box still sends an empty string. The saved
    /// flag picks both the message and the icon.
    /// </summary>
    private async Task ConfigureUnattendedPassword()
    {
        using var dialog = new UnattendedPasswordDialog();
        if (dialog.ShowDialog() != DialogResult.OK)
        {
            return;
        }

        // Awaited after the dialog is disposed by using at the end of the method, which is fine
        // because Password was read before disposal here.
        var saved = await Program.Agent.SetUnattendedPassword(dialog.Password);
        MessageBox.Show(
            saved ? "Senha salva." : "Não foi possível salvar a senha. Verifique a conexão.",
            "ObdaDor Remotely",
            MessageBoxButtons.OK,
            saved ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Any failure loading the .ico, or its absence, falls back to the stock application icon.
    /// </summary>
    private static Icon LoadAppIcon()
    {
        try
        {
            var iconPath = Path.Combine(AppContext.BaseDirectory, "obdador-remote-access.ico");
            if (File.Exists(iconPath))
            {
                return new Icon(iconPath);
            }
        }
        catch
        {
            // Fall back to the default system icon below.
        }

        return SystemIcons.Application;
    }

    // Displayed format only; the underlying code string "890180077" reads as "890 180 077".
    private static string FormatConnectCode(string code)
        => code.Length == 9 ? $"{code[..3]} {code.Substring(3, 3)} {code[6..]}" : code;

    /// <summary>
    /// The waits are unregistered and _uiMarshal disposed before everything else, so late signals
    /// find a disposed control and ShowMainWindow returns early.
    /// </summary>
    protected override void ExitThreadCore()
    {
        _showWindowWait?.Unregister(null);
        _abrirSessaoWait?.Unregister(null);
        _uiMarshal.Dispose();
        _pollTimer.Stop();
        _pollTimer.Dispose();
        _sessionsTimer.Stop();
        _sessionsTimer.Dispose();
        _lanDiscovery.Dispose();
        // Hidden before disposal so the icon leaves the notification area right away.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        // Checked so shutdown does not create a window just to dispose it.
        if (_mainWindow.IsValueCreated)
        {
            _mainWindow.Value.Dispose();
        }

        base.ExitThreadCore();
    }
}
