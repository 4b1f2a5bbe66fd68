/*
 * Joins a session on the viewer hub and shows the remote screen. Incoming frame regions go into a
 * frame buffer and are repainted on a panel. The panel's mouse and keyboard events are turned into
 * remote-screen pixels, DOM button numbers and DOM keys, which are sent back. Hub callbacks may
 * arrive off the UI thread, so they reach the controls only through OnUi. When the session ends or
 * the connection drops, Ended offers a reconnect, and Reconnect calls the callbacks set by the
 * opener; on success this window closes.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Remotely.Agent.Tray.Native;
using Remotely.Shared.Models;

namespace Remotely.Agent.Tray;

/// <summary>
/// Janela do técnico sobre o computador remoto: a tela remota, o chat com quem está lá, a criação de
/// usuário local e a reconexão quando a sessão cai. Fala com o hub <c>{host}/hubs/viewer</c>.
/// </summary>
public class ViewerWindow : Form
{
    /// <summary>
    /// The chat is docked on the right at this width, and the remote picture shrinks into the
    /// remaining space while the chat is visible.
    /// </summary>
    private const int ChatWidth = 330;

    private readonly string _host;
    private readonly string _sessionId;
    private readonly string _accessKey;
    private readonly string _requesterName;
    /// <summary>
    /// Passed to JoinSession. It also decides which reconnect path Ended offers: reusing the same
    /// credentials when true, a typed password when false.
    /// </summary>
    private readonly bool _jaAutorizado;
    private readonly FrameBuffer _frameBuffer = new();
    private readonly RenderPanel _renderPanel;
    private readonly ChatPanel _chat;
    private readonly Label _status;
    private readonly Button _reconnectButton;
    private readonly TextBox _passwordBox;
    private HubConnection? _connection;
    /// <summary>
    /// Set by Ended and by FormClosed. Once it is true, later Ended calls change nothing.
    /// </summary>
    private bool _ended;
    /// <summary>
    /// Counter for local chat message Ids. It is pre-incremented, so the first message gets 1.
    /// </summary>
    private long _chatId;
    /// <summary>
    /// Frame size of the last full repaint. A frame of a different size triggers a whole-panel
    /// repaint instead of a partial one.
    /// </summary>
    private Size? _shownFrameSize;

    public ViewerWindow(string host, string sessionId, string accessKey, string requesterName, string title, bool jaAutorizado)
    {
        _host = host.TrimEnd('/');
        _sessionId = sessionId;
        _accessKey = accessKey;
        _requesterName = requesterName;
        _jaAutorizado = jaAutorizado;

        Text = title;
        Size = new Size(1100, 700);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.Black;

        _renderPanel = new RenderPanel(_frameBuffer) { Dock = DockStyle.Fill, BackColor = Color.Black };
        _chat = new ChatPanel(localSideIsOperator: true) { Dock = DockStyle.Right, Width = ChatWidth, Visible = false };

        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36, BackColor = Color.FromArgb(24, 29, 54) };
        var chatButton = new Button { Text = "Chat", AutoSize = true, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        var createUserButton = new Button { Text = "Criar usuário local", AutoSize = true, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        _passwordBox = new TextBox { Width = 160, UseSystemPasswordChar = true, Visible = false };
        _reconnectButton = new Button { Text = "Reconectar", AutoSize = true, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Visible = false };
        toolbar.Controls.AddRange(new Control[] { chatButton, createUserButton, _passwordBox, _reconnectButton });

        _status = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 22,
            ForeColor = Color.White,
            BackColor = Color.FromArgb(24, 29, 54),
            Text = "Conectando..."
        };

        // The Fill panel is added first and the edge-docked controls after it. WinForms therefore
        // lays out the toolbar, status bar and chat first, and the picture takes only the space
        // left.
        Controls.Add(_renderPanel);
        Controls.Add(_chat);
        Controls.Add(toolbar);
        Controls.Add(_status);

        chatButton.Click += (_, _) => _chat.Visible = !_chat.Visible;
        createUserButton.Click += async (_, _) => await CreateLocalUser();
        _reconnectButton.Click += async (_, _) => await Reconnect();
        _chat.MessageSubmitted += async text => await SendChat(text);
        // Typing changes go straight to the hub; Send drops them while not connected.
        _chat.TypingChanged += async isTyping => await Send("Typing", isTyping);

        _renderPanel.MouseMove += async (_, e) =>
        {
            // The remote cursor's picture follows the pointer.
            _renderPanel.CursorPosition = e.Location;
            _renderPanel.Invalidate();
            await SendPointer("MouseMove", null, e.Location);
        };
        _renderPanel.MouseDown += async (_, e) =>
        {
            // Clicking focuses the panel, so the key presses that follow reach its KeyDown and
            // KeyUp handlers.
            _renderPanel.Focus();
            await SendPointer("MouseDown", DomButton(e.Button), e.Location);
        };
        _renderPanel.MouseUp += async (_, e) => await SendPointer("MouseUp", DomButton(e.Button), e.Location);
        // WinForms gives a positive Delta for wheel up; the remote side takes DOM deltas, positive
        // for scrolling down.
        _renderPanel.MouseWheel += async (_, e) => await Send("MouseWheel", 0, -e.Delta);
        // Marks every key, including arrows and Tab, as input, so WinForms delivers it to KeyDown
        // instead of using it to move focus.
        _renderPanel.PreviewKeyDown += (_, e) => e.IsInputKey = true;
        _renderPanel.KeyDown += async (_, e) => await SendKey("KeyDown", e);
        _renderPanel.KeyUp += async (_, e) => await SendKey("KeyUp", e);

        // Joining waits for Shown, so the window handle exists and OnUi can marshal hub callbacks
        // onto it.
        Shown += async (_, _) => await Join();
        FormClosed += async (_, _) =>
        {
            // Set first, so the Closed event raised by disposing the connection shows no ended
            // message.
            _ended = true;
            if (_connection is not null)
            {
                await _connection.DisposeAsync();
            }
            // The buffer is released only after the connection is disposed, since frame callbacks
            // write into it.
            _frameBuffer.Dispose();
        };
    }

    /// <summary>Null when reconnected (a new window opened); otherwise the error to show.</summary>
    public Func<string, Task<string?>>? ReconnectWithPassword { get; set; }

    /// <summary>
    /// Used by Reconnect when the session was already authorized. Like the password variant, it
    /// returns null on success or an error text.
    /// </summary>
    public Func<Task<string?>>? ReconnectSameCredentials { get; set; }

    private async Task Join()
    {
        // Handlers are registered before StartAsync, so no message sent right after joining is
        // lost.
        var connection = new HubConnectionBuilder().WithUrl(_host + "/hubs/viewer").Build();
        connection.On<float, float, float, float, byte[]>("ScreenFrame", OnScreenFrame);
        connection.On<byte[], int, int>("CursorChanged", (png, hotX, hotY) => OnUi(() =>
        {
            // GDI+ reads a bitmap's stream for the bitmap's whole life, so the stream stays open.
            _renderPanel.CursorImage = new Bitmap(new MemoryStream(png));
            _renderPanel.CursorHotSpot = new Point(hotX, hotY);
        }));
        connection.On<string, string>("ChatMessage", (sender, text) => OnUi(() =>
        {
            AppendChat(sender, text, fromOperator: false, isSystem: false);
            _chat.Visible = true;
        }));
        connection.On<string, bool>("ChatTyping", (sender, isTyping) => OnUi(() => _chat.SetTypingFrom(sender, isTyping)));
        connection.On<string>("Notice", text => OnUi(() =>
        {
            AppendChat(string.Empty, text, fromOperator: false, isSystem: true);
            _chat.Visible = true;
        }));
        connection.On("SessionEnded", () => OnUi(() => Ended("A sessão foi encerrada.")));
        connection.Closed += _ =>
        {
            OnUi(() => Ended("A conexão caiu."));
            return Task.CompletedTask;
        };
        _connection = connection;

        try
        {
            await connection.StartAsync();
            // A false answer ends the window the same way a connection failure does, with a
            // reconnect option if one is wired.
            var joined = await connection.InvokeAsync<bool>("JoinSession", _sessionId, _accessKey, _requesterName, _jaAutorizado);
            if (!joined)
            {
                Ended("A sessão não aceitou a conexão.");
                return;
            }
            _status.Text = "Conectado.";
            _renderPanel.Focus();
        }
        catch (Exception ex)
        {
            Program.Log("ViewerWindow: nao consegui entrar na sessao: " + ex.Message);
            Ended("Não foi possível conectar: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs on the hub callback thread. The region is applied to the frame buffer there, and only
    /// the repaint is marshalled to the UI.
    /// </summary>
    private void OnScreenFrame(float x, float y, float width, float height, byte[] jpeg)
    {
        _frameBuffer.ApplyFrame(x, y, width, height, jpeg);
        OnUi(() =>
        {
            if (_frameBuffer.CurrentSize is not { } size)
            {
                return;
            }
            // A picture that grew is laid out anew, so all of it is drawn again.
            if (size != _shownFrameSize)
            {
                _shownFrameSize = size;
                _renderPanel.Invalidate();
                return;
            }
            // Otherwise only the panel area that covers the changed source rectangle is repainted.
            _renderPanel.Invalidate(RenderPanel.MapSourceRectToDestination(_renderPanel.ClientSize, size, x, y, width, height));
        });
    }

    private void Ended(string message)
    {
        if (IsDisposed || _ended)
        {
            return;
        }
        _ended = true;
        _status.Text = message;
        // Pre-authorized sessions reconnect without a password, so the box appears only for
        // password sessions that have a reconnect callback.
        _passwordBox.Visible = !_jaAutorizado && ReconnectWithPassword is not null;
        // The button appears only when the matching callback is set, which is why Reconnect can
        // call it with the null-forgiving operator.
        _reconnectButton.Visible = _jaAutorizado ? ReconnectSameCredentials is not null : ReconnectWithPassword is not null;
        if (_passwordBox.Visible)
        {
            _status.Text += " Digite a senha e clique em Reconectar.";
        }
    }

    private async Task Reconnect()
    {
        _status.Text = "Reconectando...";
        var error = _jaAutorizado
            ? await ReconnectSameCredentials!()
            : await ReconnectWithPassword!(_passwordBox.Text);
        // A null result means a new window has taken over, so this one closes.
        if (error is null)
        {
            Close();
            return;
        }
        _status.Text = error;
    }

    /// <summary>Maps a point over the panel back into the remote screen's pixels.</summary>
    private Point? ToRemote(Point point)
    {
        if (_frameBuffer.CurrentSize is not { } size)
        {
            // Gives null before the first frame and for points in the letterbox bars, so
            // SendPointer drops those events.
            return null;
        }
        var shown = RenderPanel.GetLetterboxedRect(_renderPanel.ClientSize, size);
        if (shown.IsEmpty || !shown.Contains(point))
        {
            return null;
        }
        // Scales from the shown rectangle to remote pixels, multiplying before dividing to keep
        // integer precision. For example, with the picture shown at (100, 50) sized 800x450 over a
        // 1600x900 frame, point (500, 275) becomes (400*1600/800, 225*900/450) = (800, 450).
        return new Point(
            (point.X - shown.X) * size.Width / shown.Width,
            (point.Y - shown.Y) * size.Height / shown.Height);
    }

    /// <summary>
    /// Follows DOM MouseEvent.button numbering. XButton1, XButton2 and any other value fall back to
    /// 0, like Left.
    /// </summary>
    private static int DomButton(MouseButtons button) => button switch
    {
        MouseButtons.Middle => 1,
        MouseButtons.Right => 2,
        _ => 0
    };

    private async Task SendPointer(string method, int? button, Point point)
    {
        if (ToRemote(point) is not { } remote)
        {
            return;
        }
        // Press and release carry the button before the coordinates; moves send only the
        // coordinates.
        if (button is { } pressed)
        {
            await Send(method, pressed, remote.X, remote.Y);
        }
        else
        {
            await Send(method, remote.X, remote.Y);
        }
    }

    private async Task SendKey(string method, KeyEventArgs e)
    {
        // Marked as handled first, so WinForms does not act on the key locally, even when the key
        // is not sent.
        e.Handled = true;
        string key;
        try
        {
            // Special keys are tried before printable ones, and a key that neither maps is
            // dropped.
            if (!DomKeyMapper.TryMapSpecialKey(e.KeyCode, out key) && !DomKeyMapper.TryMapPrintableKey(e.KeyCode, out key))
            {
                return;
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Keys without a fixed mapping are translated by Windows' user32, absent elsewhere.
            Program.Log("ViewerWindow: tecla sem mapeamento aqui: " + e.KeyCode);
            return;
        }
        await Send(method, key);
    }

    private async Task SendChat(string text)
    {
        // The operator's own message is shown locally before sending, so it appears even when Send
        // drops it while disconnected.
        AppendChat(_requesterName, text, fromOperator: true, isSystem: false);
        await Send("SendChat", text);
    }

    private async Task CreateLocalUser()
    {
        using var dialog = new CreateLocalUserDialog();
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            // Username, password and administrator flag go to the hub only after the dialog is
            // confirmed; cancelling sends nothing.
            await Send("CreateLocalUser", dialog.Username, dialog.Password, dialog.IsAdministrator);
        }
    }

    private async Task Send(string method, params object[] args)
    {
        // Calls made while not connected are dropped silently, including those before Join
        // finishes and after the session ends.
        if (_connection?.State != HubConnectionState.Connected)
        {
            return;
        }
        try
        {
            // Failures are only logged, so the async event handlers that call this never throw.
            await _connection.SendCoreAsync(method, args);
        }
        catch (Exception ex)
        {
            Program.Log($"ViewerWindow: {method} falhou: {ex.Message}");
        }
    }

    private void AppendChat(string sender, string text, bool fromOperator, bool isSystem) =>
        _chat.Append(new[]
        {
            new SessionChatMessage
            {
                Id = ++_chatId,
                SenderName = sender,
                Text = text,
                SentAt = DateTimeOffset.Now,
                FromOperator = fromOperator,
                IsSystem = isSystem
            }
        });

    private void OnUi(Action action)
    {
        // Callbacks that arrive before the handle exists or after disposal are dropped, because
        // BeginInvoke cannot run them then.
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }
        // BeginInvoke queues the action on the UI thread without waiting, so hub callbacks are not
        // held up by UI work.
        BeginInvoke(action);
    }
}
