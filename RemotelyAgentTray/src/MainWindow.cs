/*
 * Hosts a borderless WinForms window whose whole UI is an HTML page. WebView2 serves that page
 * from the local wwwroot folder under a virtual https host. The page posts JSON messages carrying
 * a "cmd" and an optional "requestId". CoreWebView2_WebMessageReceived sends each command to a
 * handler for the agent, account, local store, LAN discovery or updates, and posts back
 * {requestId, result} when a requestId was given. Unsolicited events carry an "eventType" instead.
 * Connecting posts to the server's /api/Connect, reads sessionId and accessKey from the returned
 * URL and opens a ViewerWindow tracked in _openViewers, which also drives the one-session limit
 * for signed-out users.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using Remotely.Agent.Services;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Remotely.Agent.Tray;

public class MainWindow : Form
{
    private static readonly string AppVersion =
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    private readonly IServiceProvider _services;
    private readonly LanDiscoveryService _lanDiscovery;
    /// <summary>
    /// WebView2 maps this host name to the wwwroot folder. Navigate builds the page URL from the
    /// same constant, so both stay in step.
    /// </summary>
    private const string VirtualHost = "obdador.app.local";

    /// <summary>
    /// Assigned in InitializeWebView, which the constructor calls, hence the null-forgiving
    /// initializer.
    /// </summary>
    private WebView2 _webView = null!;

    /// <summary>
    /// Token source of the sign-in in progress, if any. A new sign-in cancels the previous one, and
    /// cancelSignIn cancels it from the page.
    /// </summary>
    private CancellationTokenSource? _signInCts;

    /// <summary>
    /// ReleaseCapture followed by WM_NCLBUTTONDOWN with HT_CAPTION makes Windows treat the current
    /// mouse press as a press on a title bar. Windows then runs its native window-move loop for
    /// StartDrag.
    /// </summary>
    [global::System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [global::System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int SendMessage(nint hWnd, int msg, int wParam, int lParam);

    // Layout é full-height: o header faz o papel de titlebar e os botões Minimizar/Fechar vivem ali mesmo.
    private const int WM_NCLBUTTONDOWN = 0x00A1;
    private const int HT_CAPTION = 2;

    /// <summary>
    /// Last connect code fetched from the agent by getMyId.
    /// </summary>
    private string _connectCode = string.Empty;
    /// <summary>
    /// Stays empty until rotateSessionPassword runs. getMyId returns whatever value is current.
    /// </summary>
    private string _sessionPassword = string.Empty;
    /// <summary>
    /// Set only after CoreWebView2 exists and navigation has started. The push methods check it, so
    /// they do nothing before that point.
    /// </summary>
    private bool _webViewReady;

    /// <summary>
    /// Viewers opened from this window. Entries leave on FormClosed and are also pruned of disposed
    /// ones before the session limit is counted. The list is modified only on the UI thread.
    /// </summary>
    private readonly List<ViewerWindow> _openViewers = [];

    public MainWindow(IServiceProvider services, LanDiscoveryService lanDiscovery)
    {
        _services = services;
        _lanDiscovery = lanDiscovery;

        Text = "ObdaDor Remotely";
        FormBorderStyle = FormBorderStyle.None;   // HTML/CSS desenha a caption
        StartPosition = FormStartPosition.CenterScreen;
        Size = new System.Drawing.Size(1120, 700);
        MinimumSize = new System.Drawing.Size(900, 560);

        try
        {
            var iconPath = System.IO.Path.Combine(
                System.AppContext.BaseDirectory, "obdador-remote-access.ico");
            if (System.IO.File.Exists(iconPath))
            {
                // The icon is optional: a missing file is skipped and any load error is swallowed,
                // so the window still opens.
                Icon = new System.Drawing.Icon(iconPath);
            }
        }
        catch
        {
        }

        FormClosing += MainWindow_FormClosing;
        // InitializeWebView is async void, so the constructor returns at its first await and the
        // rest of setup finishes later. Until then CoreWebView2 is null and _webViewReady is
        // false.
        InitializeWebView();

        // Runs whenever discovery reports a change. PushLanDevices does its own marshaling to the
        // UI thread.
        _lanDiscovery.PeersChanged += (_, _) => PushLanDevices();
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        Program.Log("MainWindow: OnLoad.");
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);

        // Força um resize para disparar o reflow.
        BeginInvoke(new System.Action(() =>
        {
            // Deferred with BeginInvoke so it runs after the form is shown. Growing the client
            // area by one pixel and restoring it gives the docked WebView2 two size changes, so
            // its content is laid out again.
            var sz = ClientSize;
            ClientSize = new System.Drawing.Size(sz.Width + 1, sz.Height);
            ClientSize = sz;
        }));
    }

    private async void InitializeWebView()
    {
        _webView = new WebView2
        {
            Dock = DockStyle.Fill,
        };
        Controls.Add(_webView);

        var webviewUserData = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ObdaDor",
            "RemoteAccess",
            "WebView2");
        // CreateDirectory has no effect when the folder already exists. The folder holds the
        // WebView2 profile under the user's local app data.
        System.IO.Directory.CreateDirectory(webviewUserData);

        // The browser argument turns off the HTTP cache, so files in wwwroot are read again
        // instead of served from cache.
        var env = await CoreWebView2Environment.CreateAsync(
            null,
            webviewUserData,
            new CoreWebView2EnvironmentOptions { AdditionalBrowserArguments = "--disable-http-cache" }
        );
        await _webView.EnsureCoreWebView2Async(env);

        var wwwroot = System.IO.Path.Combine(System.AppContext.BaseDirectory, "wwwroot");
        _webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
            VirtualHost, wwwroot, CoreWebView2HostResourceAccessKind.Allow);

        // The handler is attached before Navigate, so messages from the freshly loaded page
        // already reach it.
        _webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
        _webView.CoreWebView2.Navigate(
            $"https://{VirtualHost}/index.html");
        _webViewReady = true;
        Program.Log("MainWindow: WebView2 initialized.");
    }

    // Fechar a janela a esconde (não é encerramento).
    private void MainWindow_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // Only user-initiated closes become a hide. Other close reasons, such as Windows shutdown
        // or Application.Exit, close the form normally.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
        }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);

        // Minimizing also hides the window and then resets the state to Normal, so a later Show
        // displays it restored.
        if (WindowState == FormWindowState.Minimized)
        {
            Hide();
            WindowState = FormWindowState.Normal;
        }
    }

    /// <summary>
    /// Brings the window back from hidden; called after a successful sign-in.
    /// </summary>
    public void ShowAndFocus()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
        BringToFront();
    }

    private void StartDrag()
    {
        // Capture is released first so the current press can be handed to the non-client drag.
        ReleaseCapture();
        SendMessage(Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
    }

    private async void CoreWebView2_WebMessageReceived(
        object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // WebMessageAsJson is the page's message as JSON. A missing "cmd" makes GetProperty
            // throw, which lands in the catch below.
            var json = e.WebMessageAsJson;
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var cmd = root.GetProperty("cmd").GetString();
            var requestId = root.TryGetProperty("requestId", out var reqIdEl)
                ? reqIdEl.GetString()
                : null;

            // Window commands go through Invoke so they run on the UI thread, while async handlers
            // are awaited in place. An unknown cmd yields null, which is still posted back when a
            // requestId is present.
            object? result = cmd switch
            {
                "windowMinimize" => Invoke(() => { Hide(); return (object?)null; }),
                "windowClose" => Invoke(() => { Hide(); return (object?)null; }),
                "windowDrag" => Invoke(() => { StartDrag(); return (object?)null; }),
                "getMyId" => await HandleGetMyId(),
                "rotateSessionPassword" => await HandleRotateSessionPassword(),
                "connect" => await HandleConnect(root),
                "setUnattendedPassword" => await HandleSetUnattendedPassword(root),
                "getContacts" => LocalStore.GetContacts(),
                "saveContact" => HandleSaveContact(root),
                "deleteContact" => HandleDeleteContact(root),
                "getHistory" => LocalStore.GetHistory(),
                "getLanDevices" => _lanDiscovery.GetPeers(),
                "getAppVersion" => new { version = AppVersion },
                "getUpdate" => UpdateView(),
                "startUpdate" => await HandleStartUpdate(),
                "updateProgress" => await HandleUpdateProgress(),
                "getAccount" => await HandleGetAccount(root),
                "signIn" => await HandleSignIn(root),
                "cancelSignIn" => HandleCancelSignIn(),
                "signOut" => await HandleSignOut(),
                _ => null
            };

            // Messages without a requestId are fire-and-forget: the command runs but nothing is
            // posted back.
            if (requestId is not null)
            {
                SendResponse(requestId, result);
            }
        }
        catch (Exception ex)
        {
            // After an exception no reply is posted for that requestId; the error is only logged.
            Program.Log($"CoreWebView2_WebMessageReceived: exception: {ex}");
        }
    }

    private void SendResponse(string requestId, object? result)
    {
        // Returns silently while WebView2 isn't initialized.
        if (_webView?.CoreWebView2 is null)
        {
            return;
        }
        // System.Text.Json keeps property names as written. For example, requestId "7" with {ok =
        // true} becomes {"requestId":"7","result":{"ok":true}}.
        var payload = new { requestId, result };
        var json = JsonSerializer.Serialize(payload);
        _webView.CoreWebView2.PostWebMessageAsJson(json);
    }

    /// <summary>
    /// A null info gives the signed-out view: logado, acessoRemoto and offline are false, and the
    /// other account fields are null. apiHost and contatosUrl are filled either way.
    /// </summary>
    private static object AccountView(ObdaDorAccountInfo? info) => new
    {
        logado = info is not null,
        nome = info?.Nome,
        email = info?.Email,
        empresaNome = info?.EmpresaNome,
        empresaSlug = info?.EmpresaSlug,
        planoNome = info?.PlanoNome,
        acessoRemoto = info?.AcessoRemoto ?? false,
        offline = info?.Offline ?? false,
        apiHost = ObdaDorAccountService.ApiHost,
        contatosUrl = ObdaDorAccountService.ContatosUrl,
    };

    private async Task<object> HandleGetAccount(JsonElement root)
    {
        // Only a JSON true counts. An absent value, false or the string "true" all mean no
        // revalidation.
        var revalidar = root.TryGetProperty("revalidate", out var rEl) && rEl.ValueKind == JsonValueKind.True;
        return AccountView(await Program.Account.GetAsync(revalidar));
    }

    private async Task<object> HandleSignIn(JsonElement root)
    {
        // A missing or null "empresa" is sent as an empty string.
        var empresa = root.TryGetProperty("empresa", out var eEl) ? (eEl.GetString() ?? string.Empty) : string.Empty;

        // Cancels any sign-in still running before this one takes over the field.
        _signInCts?.Cancel();
        var cts = new CancellationTokenSource();
        _signInCts = cts;

        try
        {
            var info = await Program.Account.SignInAsync(
                empresa,
                cts.Token);

            ShowAndFocus();
            return new { ok = true, account = AccountView(info) };
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            return new { ok = false, error = "" }; // cancelado pelo usuário
        }
        catch (ObdaDorLoginException ex)
        {
            // Only ObdaDorLoginException messages reach the page; every other failure returns an
            // empty error.
            return new { ok = false, error = ex.Message };
        }
        catch (Exception ex)
        {
            Program.Log($"HandleSignIn: {ex}");
            return new { ok = false, error = "" };
        }
        finally
        {
            // Clears the field only if no newer sign-in replaced it; otherwise cancelSignIn could
            // no longer reach the newer one. The source is disposed in every case.
            if (ReferenceEquals(_signInCts, cts)) { _signInCts = null; }
            cts.Dispose();
        }
    }

    private object? HandleCancelSignIn()
    {
        // Returns null, so the reply is {"requestId":...,"result":null}.
        _signInCts?.Cancel();
        return null;
    }

    private async Task<object> HandleSignOut()
    {
        await Program.Account.SignOutAsync();
        return AccountView(null);
    }

    private async Task<object> HandleGetMyId()
    {
        // Refreshes the cached code on every call. The password is whatever rotateSessionPassword
        // last set, and it stays empty before the first rotation.
        _connectCode = await Program.Agent.GetConnectCode();
        return new { connectCode = _connectCode, password = _sessionPassword };
    }

    private async Task<object> HandleRotateSessionPassword()
    {
        _sessionPassword = await Program.Agent.RotateSessionPassword();
        return new { password = _sessionPassword };
    }

    // ── Atualizações ─────────────────────────────────────────────
    private object UpdateView()
    {
        // Reads PendingUpdate fresh on each call; null means there is no update to offer.
        var pending = Program.PendingUpdate;
        if (pending is null)
        {
            return new { hasUpdate = false };
        }
        return new
        {
            hasUpdate = true,
            version = pending.Version,
            notes = pending.Notes ?? string.Empty,
            required = pending.Required,
        };
    }

    private async Task<object> HandleStartUpdate()
    {
        var pending = Program.PendingUpdate;
        if (pending is null)
        {
            return new { ok = false, error = "" };
        }

        // Passes the tuple from Program.AtualizarAgora through unchanged as ok and error.
        var (ok, erro) = await Program.AtualizarAgora(pending);
        return new { ok, error = erro };
    }

    private async Task<object> HandleUpdateProgress()
    {
        try
        {
            // The agent reports progress as JSON with the keys Fase, Porcento, Terminou, Ok and
            // Mensagem, and each missing key gets a default. For example,
            // {"Fase":"x","Porcento":40} yields fase "x", porcento 40, terminou false, ok false
            // and mensagem "".
            var raw = await Program.Agent.ProgressoDaAtualizacao();
            if (string.IsNullOrWhiteSpace(raw))
            {
                // An empty reply and any exception both give phase "desconhecido" at 0 percent.
                // That shape has no ok or mensagem fields.
                return new { fase = "desconhecido", porcento = 0, terminou = false };
            }

            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            return new
            {
                fase = root.TryGetProperty("Fase", out var f) ? f.GetString() : "",
                porcento = root.TryGetProperty("Porcento", out var p) ? p.GetInt32() : 0,
                terminou = root.TryGetProperty("Terminou", out var t) && t.GetBoolean(),
                ok = root.TryGetProperty("Ok", out var o) && o.GetBoolean(),
                mensagem = root.TryGetProperty("Mensagem", out var m) ? m.GetString() : "",
            };
        }
        catch (Exception ex)
        {
            Program.Log("HandleUpdateProgress: " + ex.Message);
            return new { fase = "desconhecido", porcento = 0, terminou = false };
        }
    }

    /// <summary>Avisa a UI de que há uma atualização.</summary>
    public void PushUpdateAvailable(UpdateInfo update)
    {
        // Drops the notice while WebView2 isn't ready; nothing is queued for later.
        if (!_webViewReady || _webView?.CoreWebView2 is null)
        {
            return;
        }

        // Carries eventType rather than requestId, which lets the page tell a pushed event from a
        // reply.
        var payload = new
        {
            eventType = "updateAvailable",
            version = update.Version,
            notes = update.Notes ?? string.Empty,
            required = update.Required,
        };

        try
        {
            _webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(payload));
        }
        catch (Exception ex)
        {
            Program.Log("PushUpdateAvailable: " + ex.Message);
        }
    }

    private async Task<object> HandleSetUnattendedPassword(JsonElement root)
    {
        // A missing password is passed to the agent as an empty string.
        var password = root.TryGetProperty("password", out var pEl)
            ? (pEl.GetString() ?? string.Empty)
            : string.Empty;
        var ok = await Program.Agent.SetUnattendedPassword(password);
        return new { ok };
    }

    private async Task<object> HandleConnect(JsonElement root)
    {
        var connectCode = root.TryGetProperty("connectCode", out var c) ? (c.GetString() ?? string.Empty) : string.Empty;
        var password = root.TryGetProperty("password", out var p) ? p.GetString() : null;
        var rn = root.TryGetProperty("requesterName", out var r) ? r.GetString() : null;
        // A blank or missing requesterName defaults to the local user and machine, e.g. "user1
        // (PC-01)". Otherwise the given name is trimmed.
        var requesterName = string.IsNullOrWhiteSpace(rn)
            ? Environment.UserName + " (" + Environment.MachineName + ")"
            : rn.Trim();

        // The limit is checked before any network call. A refusal sets sessionLimit true so the
        // page can tell it apart from connection errors.
        var bloqueio = await RecusaPorLimiteDeSessoes();
        if (bloqueio is not null)
        {
            return new { ok = false, error = bloqueio, sessionLimit = true };
        }

        return await ConnectAsync(connectCode, password, requesterName);
    }

    private async Task<string?> RecusaPorLimiteDeSessoes()
    {
        // Counted on the UI thread, where the list is otherwise changed, after dropping disposed
        // viewers.
        int abertas = Invoke(() =>
        {
            _openViewers.RemoveAll(v => v.IsDisposed);
            return _openViewers.Count;
        });

        if (abertas == 0)
        {
            return null;
        }

        // Any account info lifts the limit, including an offline one. GetAsync is called without
        // revalidation.
        if (await Program.Account.GetAsync() is not null)
        {
            return null;
        }

        return "Sem entrar com ObdaDor, o aplicativo conecta a um computador por vez. " +
            "Feche a sessão aberta ou entre com a sua conta ObdaDor para conectar a vários.";
    }

    private async Task<object> ConnectAsync(string connectCode, string? password, string requesterName)
    {
        // TryConnectAsync is shared with the viewer's reconnect delegates; this wrapper only
        // reshapes its outcome for the page.
        var outcome = await TryConnectAsync(connectCode, password, requesterName);
        return new { ok = outcome.Success, error = outcome.Error };
    }

    private sealed record ConnectOutcome(bool Success, string? Error);

    /// <param name="password">Senha do código. Null em sessões não supervisionadas — aí o ticket
    /// da conta ObdaDor é quem credencia o acesso.</param>
    private async Task<ConnectOutcome> TryConnectAsync(string connectCode, string? password, string requesterName)
    {
        try
        {
            using var client = new HttpClient();

            // Conta ObdaDor com Controle remoto: um ticket de acesso, sem senha do código.
            var ticket = string.IsNullOrEmpty(password)
                ? await PedirAutorizacaoNaoSupervisionada(connectCode)
                : null;

            var connectPayload = new
            {
                connectCode,
                password,
                requesterName,
                ticket,
            };
            var json = JsonSerializer.Serialize(connectPayload);
            var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

            // The base URL is the configured Host, or an empty string when none is set.
            var baseUrl = await GetServerUrl();
            var resp = await client.PostAsync($"{baseUrl}/api/Connect", content);
            // A failed status returns the response body as the error, or "HTTP 403"-style text
            // when the body is empty.
            if (!resp.IsSuccessStatusCode)
            {
                var err = await resp.Content.ReadAsStringAsync();
                return new ConnectOutcome(Success: false, Error: string.IsNullOrWhiteSpace(err)
                    ? $"HTTP {(int)resp.StatusCode}"
                    : err);
            }

            var respJson = await resp.Content.ReadAsStringAsync();
            var queryParams = ParseQuery(respJson.Trim('\"'));
            if (!queryParams.TryGetValue("sessionId", out var sessionId) ||
                !queryParams.TryGetValue("accessKey", out var accessKey))
            {
                return new ConnectOutcome(Success: false, Error: "Resposta do servidor não trouxe sessionId/accessKey.");
            }

            // History is written only after the server returns both keys. The connect code is used
            // for both the name and the code.
            LocalStore.AddHistoryEntry(connectCode, connectCode, "Saida");

            // The viewer must be created and shown on the UI thread, and _openViewers is only
            // changed there.
            Invoke(() =>
            {
                // Sessão não supervisionada não tem senha a exibir: manda a credencial que autorizou,
                // para a janela reconectar sem pedir nada ao usuário.
                var jaAutorizado = !string.IsNullOrEmpty(password) || ticket is not null;
                var viewer = new ViewerWindow(
                    baseUrl,
                    sessionId,
                    accessKey,
                    requesterName,
                    $"ObdaDor Remotely - {connectCode}",
                    jaAutorizado)
                {
                    ReconnectWithPassword = async retryPassword =>
                    {
                        // Calls TryConnectAsync again with the new password, which on success
                        // opens another viewer and adds it to _openViewers. Returns null on
                        // success, otherwise the error text.
                        var result = await TryConnectAsync(connectCode, retryPassword, requesterName);
                        return result.Success ? null : (result.Error ?? "Não foi possível conectar.");
                    },

                    ReconnectSameCredentials = async () =>
                    {
                        // Reuses the original password. When that was empty, TryConnectAsync
                        // requests a fresh ticket.
                        var result = await TryConnectAsync(connectCode, password, requesterName);
                        return result.Success ? null : (result.Error ?? "Não foi possível reconectar.");
                    },
                };

                _openViewers.Add(viewer);
                // Removing the viewer on close keeps the session-limit count current.
                viewer.FormClosed += (_, _) => _openViewers.Remove(viewer);

                viewer.Show();
                viewer.BringToFront();
                viewer.Activate();
            });

            return new ConnectOutcome(Success: true, Error: null);
        }
        catch (Exception ex)
        {
            Program.Log($"HandleConnect: exception: {ex}");
            // Any exception, from the network or from parsing the URL, becomes a failure carrying
            // its message.
            return new ConnectOutcome(Success: false, Error: ex.Message);
        }
    }

    private async Task<string?> PedirAutorizacaoNaoSupervisionada(string connectCode)
    {
        var info = await Program.Account.GetAsync();
        // A ticket is requested only for a signed-in, online account that has remote access.
        if (info is null || info.Offline || !info.AcessoRemoto)
        {
            return null;
        }

        return await Program.Account.AutorizarAcessoNaoSupervisionadoAsync(connectCode);
    }

    private static Dictionary<string, string> ParseQuery(string url)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The Uri constructor needs an absolute URL; anything else throws, and TryConnectAsync
        // catches it.
        var uri = new Uri(url);
        var queryStr = uri.Query.TrimStart('?');
        var queryParts = queryStr.Split('&', StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in queryParts)
        {
            // Splits into at most two parts, so values containing '=' stay whole. A key with no
            // '=' gets an empty value, repeated keys keep the last value, and lookups ignore case.
            var nameVal = part.Split('=', 2);
            var key = Uri.UnescapeDataString(nameVal[0]);
            var value = nameVal.Length > 1 ? Uri.UnescapeDataString(nameVal[1]) : string.Empty;
            result[key] = value;
        }
        return result;
    }

    private Task<string> GetServerUrl()
    {
        // Resolves the config service on each call. The synchronous value is wrapped in a
        // completed Task.
        var configService = _services.GetRequiredService<IConfigService>();
        var host = configService.GetConnectionInfo().Host;
        return Task.FromResult(host ?? string.Empty);
    }

    private static object HandleSaveContact(JsonElement root)
    {
        var nome = root.TryGetProperty("nome", out var n) ? (n.GetString() ?? string.Empty) : string.Empty;
        var connectCode = root.TryGetProperty("connectCode", out var c) ? (c.GetString() ?? string.Empty) : string.Empty;
        // Missing fields are saved as empty strings; the store's return value is sent to the page.
        return LocalStore.SaveContact(nome, connectCode);
    }

    private static object HandleDeleteContact(JsonElement root)
    {
        var id = root.TryGetProperty("id", out var i) ? (i.GetString() ?? string.Empty) : string.Empty;
        LocalStore.DeleteContact(id);
        // Always reports ok true, whether or not a contact with that id existed.
        return new { ok = true };
    }

    private void PushLanDevices()
    {
        // Discovery raises this on its own thread, so CoreWebView2 is read only on the UI thread.
        if (!_webViewReady)
        {
            return;
        }

        try
        {
            // Peers are read and serialized on the calling thread; only the post is marshaled.
            var lanPeers = _lanDiscovery.GetPeers();
            var payload = JsonSerializer.Serialize(new
            {
                eventType = "lanDevicesChanged",
                devices = lanPeers
            });

            // BeginInvoke queues the post without waiting. Any exception raised here, like the
            // serialization above, is swallowed by the empty catch.
            BeginInvoke(new System.Action(() =>
            {
                _webView.CoreWebView2?.PostWebMessageAsJson(payload);
            }));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs func directly on the UI thread. Otherwise it marshals synchronously through
    /// Control.Invoke and casts the boxed result back to T.
    /// </summary>
    private T Invoke<T>(Func<T> func)
    {
        if (InvokeRequired)
        {
            return (T)base.Invoke(func);
        }

        return func();
    }
}
