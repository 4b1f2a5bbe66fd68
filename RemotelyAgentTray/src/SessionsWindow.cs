/*
 * Shows the live remote sessions as cards and hosts a support chat that widens the window to the
 * right. Two timers start when the window is first shown: every 2 seconds the session list is
 * fetched from Program.Agent and Render reconciles the cards, and every second the elapsed-time
 * labels are rewritten in place. A third timer polls the chat once a second, but only while the
 * chat panel is open. _sessions is the shared state that drives the headline, the close prompt and
 * the ending of sessions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Remotely.Shared.Models;
using Timer = System.Windows.Forms.Timer;

namespace Remotely.Agent.Tray;

/// <summary>
/// Main window. It shows who is connected right now, for how long, and lets the operator disconnect
/// the session. It also hosts the support chat, which widens the window and opens on the right side,
/// so the sessions panel keeps breathing instead of being squeezed.
/// </summary>
public class SessionsWindow : Form
{
	private static readonly Color Background = Color.FromArgb(14, 17, 33);
	private static readonly Color Card = Color.FromArgb(24, 29, 54);
	private static readonly Color Accent = Color.FromArgb(64, 196, 138);
	private static readonly Color Danger = Color.FromArgb(214, 69, 69);
	private static readonly Color Muted = Color.FromArgb(150, 158, 190);
	/// <summary>
	/// DoubleBuffered is protected on Control, so this subclass is the only way to turn it on for
	/// the list.
	/// </summary>
	private readonly BufferedFlowLayoutPanel _list;
	private readonly Label _headline;
	private readonly Label _emptyState;
	private readonly ChatPanel _chat;
	private readonly Button _chatButton;
	private readonly Timer _refreshTimer = new() { Interval = 2000 };
	private readonly Timer _tickTimer = new() { Interval = 1000 };
	private List<RemoteSessionInfo> _sessions = new();
	/// <summary>
	/// Maps each SessionId to its card so a refresh reuses the existing rows instead of rebuilding
	/// them.
	/// </summary>
	private readonly Dictionary<string, Panel> _rows = new(StringComparer.Ordinal);
	private readonly Timer _chatTimer = new() { Interval = 1000 };
	private bool _chatOpen;
	private const int ChatWidth = 330;

	private class BufferedFlowLayoutPanel : FlowLayoutPanel
	{
		public BufferedFlowLayoutPanel()
		{
			this.DoubleBuffered = true;
		}
	}


	public SessionsWindow()
	{
		Text = "Conexões ativas — ObdaDor Remotely";
		Size = new Size(470, 430);
		MinimumSize = new Size(430, 300);
		StartPosition = FormStartPosition.CenterScreen;
		BackColor = Background;
		ForeColor = Color.White;

		var header = new Panel { Dock = DockStyle.Top, Height = 78, BackColor = Background };
		_headline = new Label
		{
			Text = "Ninguém conectado",
			Font = new Font(Font.FontFamily, 14, FontStyle.Bold),
			ForeColor = Color.White,
			Location = new Point(22, 18),
            Size = new Size(ChatWidth, 28)
		};
		var subtitle = new Label
		{
			Text = "Quem está acessando este computador agora",
			ForeColor = Muted,
			Location = new Point(22, 48),
            Size = new Size(ChatWidth, 20)
		};

		_chatButton = new Button
		{
			Text = "Chat",
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            BackColor = Card,
            Size = new Size(76, 30),
            Cursor = Cursors.Hand
		};
        _chatButton.FlatAppearance.BorderSize = 0;
        _chatButton.Click += (_, _) => ToggleChat();

		header.Controls.AddRange(new Control[] { _headline, subtitle, _chatButton });
		
		Action reposition = () =>
		{
			// The button stays 22px from the header's right edge. For a 454px header, x = 454 - 76
			// - 22 = 356. It never goes below 8 on a very narrow header.
			_chatButton.Location = new Point(Math.Max(8, header.ClientSize.Width - _chatButton.Width - 22), 24);
		};
		header.SizeChanged += (_, _) => reposition();
		reposition();
		_chatButton.BringToFront();

		_chat = new ChatPanel(localSideIsOperator: false)
		{
			Dock = DockStyle.Right,
			Width = ChatWidth,
			Visible = false
		};
		_chat.MessageSubmitted += async text => await SendChat(text);
		_chat.TypingChanged += async isTyping => await SetTyping(isTyping);

		_list = new BufferedFlowLayoutPanel
		{
			Dock = DockStyle.Fill,
			AutoScroll = true,
			FlowDirection = FlowDirection.TopDown,
			WrapContents = false,
			Padding = new Padding(16, 4, 16, 16),
			BackColor = Background,
		};

		_emptyState = new Label
		{
			Text = "Quando alguém se conectar, aparece aqui —\ncom o nome e há quanto tempo está na máquina.",
			ForeColor = Muted,
			TextAlign = ContentAlignment.MiddleCenter,
			Dock = DockStyle.Fill,
		};

		// Docking is laid out from the last-added control back to the first, so the header takes
		// the top strip and the chat then takes the right edge below it. The list and the
		// empty-state label both fill the remaining area, and Render keeps only one of them
		// visible.
		Controls.Add(_emptyState);
		Controls.Add(_list);
		Controls.Add(_chat);
		Controls.Add(header);

		_chatTimer.Tick += async (_, _) => await RefreshChat();
		_refreshTimer.Tick += async (_, _) => await RefreshSessions();
		_tickTimer.Tick += (_, _) => UpdateElapsedLabels();

		// Polling starts only on the first Shown event, so nothing is fetched before the window
		// has appeared.
		Shown += async (_, _) =>
		{
			_refreshTimer.Start();
			_tickTimer.Start();
			await RefreshSessions();
		};

		// Closing the window does not exit the helper. With no sessions it just hides; otherwise it
		// asks before ending every connection.
		FormClosing += (_, e) =>
		{
			// Only a close by the user is intercepted. Shutdown or application exit close the form
			// as usual.
			if (e.CloseReason != CloseReason.UserClosing)
			{
				return;
			}

			// The form is never disposed from a user close. It is only hidden, and it can be shown
			// again later.
			e.Cancel = true;
			if (_sessions.Count == 0)
			{
				Hide();
				return;
			}

			// One session names the requester, and several show a count. For example, 3 sessions
			// give "3 pessoas". The dialog defaults to No.
			var who = _sessions.Count == 1 ? _sessions[0].RequesterName : $"{_sessions.Count} pessoas";
			var result = MessageBox.Show(
				"Se esta janela for fechada, todas as conexões serão encerradas.\n\n" +
				$"{who} perderá o acesso a este computador imediatamente.\n\n" +
				"Deseja encerrar as conexões e fechar?",
				"ObdaDor Remotely",
				MessageBoxButtons.YesNo,
				MessageBoxIcon.Warning,
				MessageBoxDefaultButton.Button2);

			if (result == DialogResult.Yes)
			{
			    _ = EndAllAndHide();
			}
		};
	}

	private void ToggleChat()
	{
		_chatOpen = !_chatOpen;
		_chat.Visible = _chatOpen;
		_chatButton.BackColor = _chatOpen ? Accent : Card;

		var screen = Screen.FromControl(this).WorkingArea;
		if (_chatOpen)
		{
            // The width must grow before MinimumSize is raised. Raising the minimum first would
            // widen the form to the new minimum and then add another ChatWidth: 470 would become
            // 760, then 1090.
            Width += ChatWidth;
            MinimumSize = new Size(MinimumSize.Width + ChatWidth, MinimumSize.Height);
            _chatTimer.Start();
            _ = RefreshChat();
            _chat.FocusInput();
		}
		else
		{
            // The minimum is lowered before shrinking. Otherwise the old minimum would stop Width
            // from dropping by ChatWidth.
            MinimumSize = new Size(MinimumSize.Width - ChatWidth, MinimumSize.Height);
            Width -= ChatWidth;
            _chatTimer.Stop();
		}

        // Centres the resized form on its current screen's working area. For a 1920px area and an
        // 800px form, Left = 560. A form wider than the area is pinned to the area's left edge.
        Left = Math.Max(screen.Left, screen.Left + (screen.Width - Width) / 2);
        Top = Math.Max(screen.Top, screen.Top + (screen.Height - Height) / 2);
	}

	private async Task SendChat(string text)
	{
		try
		{
			// The machine name is the sender identity for the local side.
			await Program.Agent.SendChat(Environment.MachineName, text);
			// Reads the chat right away so the sent message shows without waiting for the next
			// chat timer tick.
			await RefreshChat();
		}
		catch (Exception ex)
		{
			Program.Log("SessionsWindow: could not send the chat message: " + ex.Message);
		}
	}

    private async Task SetTyping(bool isTyping)
    {
        try
        {
            await Program.Agent.SetTyping(Environment.MachineName, isTyping);
        }
        catch (Exception ex)
        {
            Program.Log("SessionsWindow: could not send the typing signal: " + ex.Message);
        }
    }

	private async Task RefreshChat()
	{
		try
		{
			// Passes the panel's LastSeenId and hands the returned messages and typing snapshot
			// back to the panel.
			var state = await Program.Agent.GetChatState(_chat.LastSeenId);
			_chat.Append(state.Messages);
            _chat.SetTypingSnapshot(state.Typing);
		}
		catch (Exception ex)
		{
			Program.Log("SessionsWindow: could not read the chat log: " + ex.Message);
		}
	}

	/// <summary>Opens the chat panel if it is not open yet.</summary>
	public void OpenChat()
	{
		if (!_chatOpen)
		{
            ToggleChat();
		}
	}

	public async Task RefreshSessions()
	{
		try
		{
			var sessions = await Program.Agent.GetActiveSessions();
			// This is captured before _sessions is replaced, so the auto-hide below fires only on
			// the change from some sessions to none.
			var hadSessions = _sessions.Count > 0;
			_sessions = new List<RemoteSessionInfo>(sessions);
			Render();

			// When the last session goes away the window has nothing left to show. It goes back to
			// waiting quietly rather than staying open over someone else's desktop.
			if (hadSessions && _sessions.Count == 0 && Visible)
			{
				if (_chatOpen)
				{
                    // ToggleChat also restores the width and minimum size and stops the chat
                    // timer, so the next open starts from the base layout.
                    ToggleChat();
				}

				_chat.Clear();
				Hide();
			}
		}
		catch (Exception ex)
		{
			Program.Log("SessionsWindow: could not read the session list: " + ex.Message);
		}
	}

	private void Render()
	{
		_headline.Text = _sessions.Count switch
		{
			0 => "Ninguém conectado",
			1 => "1 conexão ativa",
			_ => $"{_sessions.Count} conexões ativas",
		};

		_emptyState.Visible = _sessions.Count == 0;
		_list.Visible = _sessions.Count > 0;

		_list.SuspendLayout();

		// ToList copies the stale keys first, because removing from _rows while enumerating its
		// Keys would throw.
		foreach (var id in _rows.Keys.Where(id => _sessions.All(x => x.SessionId != id)).ToList())
		{
			var row = _rows[id];
			_rows.Remove(id);
			_list.Controls.Remove(row);
			row.Dispose();
		}

		// A SessionId that appears twice in the list gets only one card, because the second
		// occurrence finds the row already present.
		foreach (var session in _sessions)
		{
			if (!_rows.ContainsKey(session.SessionId))
			{
				var row = BuildRow(session);
				_rows[session.SessionId] = row;
				_list.Controls.Add(row);
			}
		}

		// Sets each card's position to match the order the agent returned, for new and reused rows
		// alike.
		for (var i = 0; i < _sessions.Count; i++)
		{
			if (_rows.TryGetValue(_sessions[i].SessionId, out var row))
			{
				_list.Controls.SetChildIndex(row, i);
			}
		}

		_list.ResumeLayout();
	}

	private Panel BuildRow(RemoteSessionInfo session)
	{
		var panel = new Panel
		{
			Width = Math.Max(360, _list.ClientSize.Width - 40),
			Height = 76,
			BackColor = Card,
			Margin = new Padding(0, 0, 0, 10),
		};

		var accent = new Panel { Location = new Point(0, 0), Size = new Size(4, panel.Height), BackColor = Accent };

		var avatar = new Label
		{
			Text = InitialOf(session.RequesterName),
			Font = new Font(Font.FontFamily, 15, FontStyle.Bold),
			ForeColor = Color.White,
			BackColor = ColorForName(session.RequesterName),
			TextAlign = ContentAlignment.MiddleCenter,
			Location = new Point(18, 16),
			Size = new Size(44, 44),
		};
		MakeCircle(avatar);

		var name = new Label
		{
			Text = session.RequesterName,
			Font = new Font(Font.FontFamily, 10, FontStyle.Bold),
			ForeColor = Color.White,
			Location = new Point(76, 18),
			Size = new Size(panel.Width - 200, 20),
			AutoEllipsis = true,
		};

		var elapsed = new Label
		{
			Name = "elapsed",
			Text = FormatElapsed(session.StartedAt),
			ForeColor = Muted,
			Location = new Point(76, 40),
			Size = new Size(panel.Width - 200, 18),
			Tag = session.StartedAt,
		};

		var end = new Button
		{
			Text = "Encerrar",
			FlatStyle = FlatStyle.Flat,
			ForeColor = Color.White,
			BackColor = Danger,
			Size = new Size(92, 30),
			Location = new Point(panel.Width - 108, 23),
			Anchor = AnchorStyles.Top | AnchorStyles.Right,
			Cursor = Cursors.Hand,
		};
		end.FlatAppearance.BorderSize = 0;
		// The lambda captures this row's session, so the button always ends the session it was
		// built for.
		end.Click += async (_, _) => await EndSession(session);

		panel.Controls.AddRange(new Control[] { accent, avatar, name, elapsed, end });
		return panel;
	}

	private async Task EndAllAndHide()
	{
		foreach (var session in _sessions.ToList())
		{
			try
			{
				// Each session is ended on its own. A failure is logged and the loop moves on, so
				// one bad session does not keep the others running.
				await Program.Agent.EndSession(session.SessionId);
			}
			catch (Exception ex)
			{
				Program.Log($"SessionsWindow: could not end session {session.SessionId}: {ex.Message}");
			}
		}

		// Re-reads the list so the cards and headline reflect what the agent still reports.
		await RefreshSessions();

		if (Visible)
		{
			Hide();
		}
	}
	private async Task EndSession(RemoteSessionInfo session)
	{
		var confirm = MessageBox.Show(
			$"Encerrar a conexão de {session.RequesterName}?\n\n" +
			"A sessão cai imediatamente para essa pessoa.",
			"ObdaDor Remotely",
			MessageBoxButtons.YesNo,
			MessageBoxIcon.Question);

		if (confirm != DialogResult.Yes)
		{
			return;
		}

		// As in EndAllAndHide a failure is logged, so it never leaves the async click handler.
		try
		{
			await Program.Agent.EndSession(session.SessionId);
		}
		catch (Exception ex)
		{
			Program.Log($"SessionsWindow: could not end session {session.SessionId}: {ex.Message}");
		}
		await RefreshSessions();
	}

	/// <summary>
	/// Refreshes the "conectado há …" labels every second without rebuilding rows, so nothing flickers.
	/// </summary>
	private void UpdateElapsedLabels()
	{
		foreach (Control row in _list.Controls)
		{
			// Rows without a matching label, or whose Tag is not a DateTimeOffset, are skipped.
			if (row.Controls["elapsed"] is Label label && label.Tag is DateTimeOffset startedAt)
			{
				label.Text = FormatElapsed(startedAt);
			}
		}
	}

	private static string FormatElapsed(DateTimeOffset startedAt)
	{
		// Hours are checked before minutes. 1h05m gives "conectado há 1h 05min", 90 seconds gives
		// "conectado há 1min", and anything under a minute, including a start time in the future,
		// gives "conectado agora".
		var elapsed = DateTimeOffset.Now - startedAt;
		if (elapsed.TotalHours >= 1)
		{
			return $"conectado há {(int)elapsed.TotalHours}h {elapsed.Minutes:00}min";
		}

		if (elapsed.TotalMinutes >= 1)
		{
			return $"conectado há {(int)elapsed.TotalMinutes}min";
		}

		return "conectado agora";
	}

	/// <summary>The first letter of the name, upper-cased, or "?" when there is none.</summary>
	private static string InitialOf(string name)
	{
		// Trims first so leading spaces don't become the initial. For example, " ana" gives "A",
		// and null or blank gives "?".
		return string.IsNullOrWhiteSpace(name) ? "?" : name.Trim()[..1].ToUpperInvariant();
	}

	/// <summary>
	/// A colour per name, always the same one.
	/// </summary>
	private static Color ColorForName(string name)
	{
		Color[] palette =
		{
			Color.FromArgb(79, 122, 232), Color.FromArgb(155, 89, 182),
			Color.FromArgb(230, 126, 34), Color.FromArgb(26, 156, 156), Color.FromArgb(203, 78, 122),
		};
		var hash = 0;
		foreach (var c in name ?? string.Empty)
		{
			// The mask clears the sign bit after each step, so the hash stays non-negative and the
			// modulo index stays within 0..4. For example, "Al" gives 65, then 65*31 + 108 = 2123,
			// and 2123 % 5 = 3.
			unchecked { hash = (hash * 31 + c) & 0x7fffffff; }
		}
		return palette[hash % palette.Length];
	}

	private static void MakeCircle(Control control)
	{
		var path = new System.Drawing.Drawing2D.GraphicsPath();
		// Clips the label to an ellipse of its own size, which makes the square 44x44 avatar a
		// circle.
		path.AddEllipse(0, 0, control.Width, control.Height);
		control.Region = new Region(path);
	}
}
