/*
 * Shows a session chat as a WinForms control: messages appear as bubbles or centred system lines,
 * the user types and sends text, and the panel tracks who on the other side is typing. The host
 * passes messages to Append, and only ids above LastSeenId are added, so overlapping batches are
 * harmless. Submit only raises MessageSubmitted; the panel does not show the sent text until the
 * host appends it. Remote typing names come from SetTypingSnapshot or SetTypingFrom, and each
 * expires after TypingLifetime. A one-second timer prunes expired names and animates the ellipsis,
 * while the local side's typing goes out through TypingChanged at most once per
 * TypingPingInterval.
 */
using Remotely.Shared.Models;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Remotely.Agent.Tray;

public class ChatPanel : UserControl
{
    private static readonly Color Background = Color.FromArgb(19, 23, 43);
    /// <summary>
    /// Mine colours this side's bubbles and the send button; Theirs colours the other side's
    /// bubbles.
    /// </summary>
    private static readonly Color Mine = Color.FromArgb(48, 88, 168);
    private static readonly Color Theirs = Color.FromArgb(38, 44, 74);
    private static readonly Color Muted = Color.FromArgb(150, 158, 190);
    private static readonly Color Surface = Color.FromArgb(30, 36, 62);
    /// <summary>
    /// While the input has text, a new "typing" signal is sent only after this gap.
    /// </summary>
    private static readonly TimeSpan TypingPingInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// A remote typing entry that is not refreshed within this time is dropped by TickTyping.
    /// </summary>
    private static readonly TimeSpan TypingLifetime = TimeSpan.FromSeconds(6);

    private readonly FlowLayoutPanel _messages;
    private readonly TextBox _input;
    private readonly Label _typingLabel;
    private readonly Label _emptyHint;
    // One font each for every header and system line, disposed with the panel.
    private readonly Font _smallFont;
    private readonly Font _smallItalicFont;
    private readonly bool _localSideIsOperator;
    /// <summary>
    /// Maps each typing display name to its UTC expiry; case-insensitive, so "Ana" and "ana" share
    /// one entry.
    /// </summary>
    private readonly Dictionary<string, DateTime> _typing = new(StringComparer.OrdinalIgnoreCase);
    private readonly System.Windows.Forms.Timer _typingTimer = new() { Interval = 1000 };
    /// <summary>
    /// True after TypingChanged(true) and until TypingChanged(false), so a stop is only announced
    /// after a start.
    /// </summary>
    private bool _typingSignalled;
    /// <summary>
    /// Cycles 0..2 and becomes 1 to 3 dots in RenderTyping.
    /// </summary>
    private int _ellipsisStep;
    private DateTime _lastTypingPing = DateTime.MinValue;

    /// <summary>
    /// localSideIsOperator sets which messages count as this side's (right-aligned, Mine colour),
    /// the empty-hint wording and the quick-phrase set.
    /// </summary>
    public ChatPanel(bool localSideIsOperator)
    {
        _localSideIsOperator = localSideIsOperator;
        BackColor = Background;
        _smallFont = new Font(Font.FontFamily, 7.5f);
        _smallItalicFont = new Font(Font.FontFamily, 7.5f, FontStyle.Italic);

        var inputBar = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 56,
            BackColor = Background
        };

        _input = new TextBox
        {
            Dock = DockStyle.Fill,
            BackColor = Surface,
            ForeColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle,
            PlaceholderText = "Escreva uma mensagem...",
            Multiline = false
        };

        var sendButton = new Button
        {
            Text = "Enviar",
            Dock = DockStyle.Right,
            Width = 76,
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            BackColor = Mine,
            Cursor = Cursors.Hand
        };
        sendButton.FlatAppearance.BorderSize = 0;

        var quickButton = new Button
        {
            Text = "☰",
            Dock = DockStyle.Right,
            Width = 36,
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            BackColor = Surface,
            Cursor = Cursors.Hand
        };
        quickButton.FlatAppearance.BorderSize = 0;

        var quickMenu = BuildQuickMenu();
        quickButton.Click += (_, _) =>
        {
            // Anchored at the button's right edge and opened AboveLeft, so the menu rises over the
            // chat instead of below the window.
            quickMenu.Show(quickButton, new Point(quickButton.Width, 0), ToolStripDropDownDirection.AboveLeft);
        };
        sendButton.Click += (_, _) => Submit();
        _input.TextChanged += (_, _) => OnInputChanged();
        // Enter sends; Handled and SuppressKeyPress keep the key from reaching the single-line
        // TextBox.
        _input.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter)
            {
                return;
            }
            e.Handled = true;
            e.SuppressKeyPress = true;
            Submit();
        };

        var inputHost = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(10, 12, 6, 12),
            BackColor = Background
        };
        inputHost.Controls.Add(_input);
        // Docked controls added later are laid out first, so sendButton takes the far right,
        // quickButton sits to its left and inputHost fills the rest.
        inputBar.Controls.Add(inputHost);
        inputBar.Controls.Add(quickButton);
        inputBar.Controls.Add(sendButton);

        // Starts hidden with zero height; RenderTyping gives it 22 pixels only while someone is
        // typing.
        _typingLabel = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 0,
            ForeColor = Muted,
            Font = new Font(Font.FontFamily, 7.5f, FontStyle.Italic),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(12, 0, 0, 0),
            BackColor = Background,
            Visible = false
        };

        // A single vertical, scrollable column: top-down with no wrapping.
        _messages = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            BackColor = Background,
            Padding = new Padding(10, 10, 10, 10)
        };

        _emptyHint = new Label
        {
            Text = localSideIsOperator
                ? "Nenhuma mensagem ainda.\n\nEscreva abaixo para falar com\nquem está no computador remoto."
                : "Nenhuma mensagem ainda.\n\nEscreva abaixo para falar com\nquem está acessando este computador.",
            ForeColor = Muted,
            AutoSize = false,
            Width = 280,
            Height = 120,
            TextAlign = ContentAlignment.MiddleCenter,
            Margin = new Padding(0, 40, 0, 0)
        };
        // The hint is the only child until the first Append removes it; Clear puts it back.
        _messages.Controls.Add(_emptyHint);

        // Same reverse docking order: inputBar takes the bottom first, the typing label sits above
        // it and _messages fills the remaining space.
        Controls.Add(_messages);
        Controls.Add(_typingLabel);
        Controls.Add(inputBar);

        _typingTimer.Tick += (_, _) => TickTyping();
        // Runs for the panel's whole life and is disposed in Dispose.
        _typingTimer.Start();
    }

    /// <summary>
    /// Raised with the trimmed, non-empty text after the input has been cleared.
    /// </summary>
    public event Action<string> MessageSubmitted;

    /// <summary>
    /// True when the local user starts or keeps typing, false when the input becomes empty or is
    /// sent.
    /// </summary>
    public event Action<bool> TypingChanged;

    /// <summary>
    /// Highest message Id appended so far, starting at 0, so ids of 0 or below are never shown.
    /// Clear leaves it unchanged, so messages seen before a Clear are not shown again.
    /// </summary>
    public long LastSeenId { get; private set; }

    public void FocusInput()
    {
        _input.Focus();
    }

    /// <summary>
    /// Removes and disposes every bubble except the hint, then empties the typing list and the
    /// input.
    /// </summary>
    public void Clear()
    {
        _messages.SuspendLayout();
        // The live collection is copied with ToList because it is changed inside the loop.
        foreach (var control in _messages.Controls.Cast<Control>().ToList())
        {
            if (control != _emptyHint)
            {
                _messages.Controls.Remove(control);
                control.Dispose();
            }
        }
        // A null Parent means Append removed the hint earlier.
        if (_emptyHint.Parent is null)
        {
            _messages.Controls.Add(_emptyHint);
        }
        _messages.ResumeLayout();

        _typing.Clear();
        RenderTyping();
        // Emptying the input fires TextChanged, which announces "not typing" if a start had been
        // sent.
        _input.Clear();
    }

    /// <summary>
    /// Ids must arrive in ascending order: with LastSeenId 4, a batch 5, 7, 6 shows 5 and 7 and
    /// drops 6. The hint is removed even if every message in the batch is a duplicate.
    /// </summary>
    public void Append(IReadOnlyList<SessionChatMessage> messages)
    {
        if (messages.Count == 0)
        {
            return;
        }

        // Layout is suspended so a large batch is arranged once, not once per added line.
        _messages.SuspendLayout();
        if (_emptyHint.Parent is not null)
        {
            _messages.Controls.Remove(_emptyHint);
        }

        foreach (var message in messages)
        {
            if (message.Id > LastSeenId)
            {
                LastSeenId = message.Id;
                _messages.Controls.Add(BuildLine(message));
            }
        }
        _messages.ResumeLayout();

        ScrollToBottom();
    }

    /// <summary>
    /// Replaces the whole typing set. Names are trimmed, blank ones skipped, and all share one
    /// expiry TypingLifetime from now; an empty list hides the label.
    /// </summary>
    public void SetTypingSnapshot(IReadOnlyList<string> names)
    {
        var expiresAt = DateTime.UtcNow.Add(TypingLifetime);
        _typing.Clear();
        foreach (var name in names)
        {
            if (!string.IsNullOrWhiteSpace(name))
            {
                _typing[name.Trim()] = expiresAt;
            }
        }
        RenderTyping();
    }

    /// <summary>
    /// Updates a single name: true refreshes its expiry, false removes it at once. Blank names are
    /// ignored.
    /// </summary>
    public void SetTypingFrom(string name, bool isTyping)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        if (isTyping)
        {
            _typing[name.Trim()] = DateTime.UtcNow.Add(TypingLifetime);
        }
        else
        {
            _typing.Remove(name.Trim());
        }
        RenderTyping();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _typingTimer.Dispose();
            _smallFont.Dispose();
            _smallItalicFont.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// An empty input stops typing. Otherwise a ping goes out if none is active or
    /// TypingPingInterval has passed. For example, five seconds of steady typing pings at about 0,
    /// 2 and 4 seconds.
    /// </summary>
    private void OnInputChanged()
    {
        if (_input.Text.Length == 0)
        {
            SignalTyping(false);
            return;
        }

        if (_typingSignalled && DateTime.UtcNow - _lastTypingPing < TypingPingInterval)
        {
            return;
        }

        SignalTyping(true);
    }

    private void SignalTyping(bool isTyping)
    {
        // A stop is raised only after a start; a start is always raised and resets the ping clock.
        if (!isTyping && !_typingSignalled)
        {
            return;
        }

        _typingSignalled = isTyping;
        _lastTypingPing = DateTime.UtcNow;
        TypingChanged?.Invoke(isTyping);
    }

    private void TickTyping()
    {
        var now = DateTime.UtcNow;
        // Expired keys are collected with ToList before removal, since a dictionary cannot be
        // changed while it is enumerated.
        foreach (var name in _typing.Where(x => x.Value <= now).Select(x => x.Key).ToList())
        {
            _typing.Remove(name);
        }

        // Advances 0→1→2→0, so the label shows 1, 2, 3, then 1 dot, once per second.
        _ellipsisStep = (_ellipsisStep + 1) % 3;
        RenderTyping();
    }

    private void RenderTyping()
    {
        if (_typing.Count == 0)
        {
            if (_typingLabel.Visible)
            {
                _typingLabel.Visible = false;
                _typingLabel.Height = 0;
            }
            return;
        }

        // Sorting keeps the two-name wording stable between ticks.
        var names = _typing.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        var ellipsis = new string('.', _ellipsisStep + 1);

        // For example, names "Bia" and "ana" sort to "ana e Bia estão digitando.."; three or more
        // names show only the count.
        _typingLabel.Text = names.Count switch
        {
            1 => names[0] + " está digitando" + ellipsis,
            2 => $"{names[0]} e {names[1]} estão digitando{ellipsis}",
            _ => $"{names.Count} pessoas estão digitando{ellipsis}"
        };

        // Height is set only when the label becomes visible, so the docked layout changes once,
        // not on every tick.
        if (!_typingLabel.Visible)
        {
            _typingLabel.Height = 22;
            _typingLabel.Visible = true;
        }
    }

    private void Submit()
    {
        var text = _input.Text.Trim();
        if (text.Length == 0)
        {
            return;
        }

        // Clearing first fires TextChanged, which already sends the stop; the next
        // SignalTyping(false) then returns early, so at most one stop is raised.
        _input.Clear();
        SignalTyping(false);
        MessageSubmitted?.Invoke(text);
    }

    /// <summary>
    /// Each phrase appends to the current text with a single space, or replaces an empty input,
    /// then puts the caret at the end; nothing is sent until Submit.
    /// </summary>
    private ContextMenuStrip BuildQuickMenu()
    {
        var phrases = _localSideIsOperator
            ? new[]
            {
                "Olá! Sou do suporte e vou acessar sua máquina.",
                "Pode me contar o que aconteceu?",
                "Vou precisar de alguns minutos, já volto.",
                "Preciso reiniciar a máquina. Pode salvar seus arquivos?",
                "Pode testar agora, por favor?",
                "Tudo certo por aqui. Já pode usar o computador normalmente.",
                "Obrigado! Estou encerrando o acesso."
            }
            : new[]
            {
                "Olá!",
                "Pode acessar, estou aguardando.",
                "Um momento, por favor.",
                "O problema é este que está na tela.",
                "Não consigo usar o computador agora.",
                "Funcionou, obrigado!",
                "Pode me ligar?"
            };

        var menu = new ContextMenuStrip
        {
            RenderMode = ToolStripRenderMode.System,
            BackColor = Surface,
            ForeColor = Color.White,
            ShowImageMargin = false
        };

        foreach (var phrase in phrases)
        {
            var item = new ToolStripMenuItem(phrase)
            {
                BackColor = Surface,
                ForeColor = Color.White
            };
            item.Click += (_, _) =>
            {
                // For example, "Oi  " followed by the phrase "Um momento, por favor." becomes "Oi
                // Um momento, por favor.".
                _input.Text = _input.Text.Length == 0
                    ? phrase
                    : _input.Text.TrimEnd() + " " + phrase;
                _input.Focus();
                _input.SelectionStart = _input.Text.Length;
            };
            menu.Items.Add(item);
        }

        return menu;
    }

    /// <summary>
    /// Width is the list's client width less 28, but never below 160: 300 gives 272 and 150 gives
    /// 160. It is fixed when the line is built, so later resizes do not change it.
    /// </summary>
    private Control BuildLine(SessionChatMessage message)
    {
        var width = Math.Max(160, _messages.ClientSize.Width - 28);
        if (!message.IsSystem)
        {
            return BuildBubble(message, width);
        }
        return BuildSystemLine(message, width);
    }

    /// <summary>
    /// Centred italic label with the text and the send time as HH:mm; the fixed 26-pixel height
    /// fits one line.
    /// </summary>
    private Control BuildSystemLine(SessionChatMessage message, int width)
    {
        return new Label
        {
            Text = $"{message.Text}   {message.SentAt:HH:mm}",
            ForeColor = Muted,
            Font = _smallItalicFont,
            AutoSize = false,
            Width = width,
            Height = 26,
            TextAlign = ContentAlignment.MiddleCenter,
            Margin = new Padding(0, 2, 0, 6)
        };
    }

    private Control BuildBubble(SessionChatMessage message, int width)
    {
        // A message is this side's when its sender side matches the local side.
        var isMine = message.FromOperator == _localSideIsOperator;

        var header = new Label
        {
            Text = $"{message.SenderName}   {message.SentAt:HH:mm}",
            ForeColor = Muted,
            Font = _smallFont,
            AutoSize = false,
            Height = 15,
            Width = width,
            TextAlign = isMine ? ContentAlignment.MiddleRight : ContentAlignment.MiddleLeft
        };

        // Bubbles take at most 82% of the row, and text is measured 20 pixels narrower to allow
        // for the bubble's 10-pixel side padding. Width 272 gives a maximum of 223 and a measuring
        // width of 203.
        var maxBubbleWidth = (int)(width * 0.82);
        var textSize = TextRenderer.MeasureText(
            message.Text,
            Font,
            new Size(maxBubbleWidth - 20, 0),
            TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);

        // A borderless read-only TextBox is used instead of a Label, so the text can be selected
        // and copied.
        var texto = new TextBox
        {
            Text = message.Text,
            ForeColor = Color.White,
            BackColor = isMine ? Mine : Theirs,
            BorderStyle = BorderStyle.None,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.None,
            TabStop = false,
            Location = new Point(10, 8),
            Size = new Size(
                Math.Min(textSize.Width + 4, maxBubbleWidth - 20),
                Math.Max(textSize.Height, Font.Height) + 2)
        };

        var copyMenu = new ContextMenuStrip();
        // Copies the selection if there is one, otherwise the whole message; an empty result
        // leaves the clipboard untouched.
        copyMenu.Items.Add("Copiar", null, (_, _) =>
        {
            var selected = texto.SelectedText;
            var toCopy = string.IsNullOrEmpty(selected) ? texto.Text : selected;
            if (!string.IsNullOrEmpty(toCopy))
            {
                Clipboard.SetText(toCopy);
            }
        });
        copyMenu.Items.Add("Copiar a mensagem inteira", null, (_, _) =>
        {
            if (!string.IsNullOrEmpty(texto.Text))
            {
                Clipboard.SetText(texto.Text);
            }
        });
        texto.ContextMenuStrip = copyMenu;

        // The TextBox takes wheel events, so they are forwarded to the list. AutoScrollPosition
        // reads back negative and is set as positive, hence the negation: reading (0,-120) with
        // Delta -120 sets (0,240), scrolling further down.
        texto.MouseWheel += (_, e) =>
        {
            var position = _messages.AutoScrollPosition;
            _messages.AutoScrollPosition = new Point(-position.X, -position.Y - e.Delta);
        };

        // The bubble adds 20 pixels of width and 16 of height around the text, matching the text's
        // (10, 8) offset.
        var bubble = new Panel
        {
            BackColor = isMine ? Mine : Theirs,
            Size = new Size(texto.Width + 20, texto.Height + 16)
        };
        bubble.Controls.Add(texto);

        var row = new Panel
        {
            Width = width,
            BackColor = Background,
            Margin = new Padding(0, 0, 0, 8),
            Controls = { header, bubble }
        };

        // This side's bubbles sit at the right with a 6-pixel gap, the other side's at the left; y
        // 16 places them just below the 15-pixel header.
        bubble.Location = new Point(isMine ? width - bubble.Width - 6 : 6, 16);
        // Row height is the bubble plus the 16-pixel offset and 6 pixels of space below it.
        row.Height = bubble.Height + 22;
        header.Location = new Point(0, 0);

        return row;
    }

    private void ScrollToBottom()
    {
        // The list can be empty when Append removed the hint but added nothing new.
        if (_messages.Controls.Count == 0)
        {
            return;
        }

        var controls = _messages.Controls;
        var last = controls[controls.Count - 1];
        _messages.ScrollControlIntoView(last);
    }
}
