/*
 * Builds a fixed-size, always-on-top dialog that offers an available update and returns the
 * operator's choice through DialogResult. OK comes from "Atualizar agora" or Enter, and Cancel
 * from "Agora não" or Esc. The caller reads DontRemind after the dialog closes. For a required
 * update, a warning label appears, the notes box moves down and the checkbox is never created, so
 * DontRemind stays false.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Remotely.Agent.Tray;

/// <summary>
/// Janela de atualização disponível. Exibe as notas da
/// versão; o operador escolhe atualizar agora ou adiar. Atualizações
/// obrigatórias não podem ser "lembradas depois" — o diálogo volta sempre.
/// </summary>
internal class UpdateDialog : Form
{
    /// <summary>
    /// Null whenever the update is required, because the constructor creates it only for optional
    /// updates.
    /// </summary>
    private readonly CheckBox? _dontRemind;

    /// <summary>
    /// A missing checkbox reads as false, so a required update can never be marked as not to be
    /// reminded.
    /// </summary>
    public bool DontRemind => _dontRemind?.Checked == true;

    public UpdateDialog(UpdateInfo update, string currentVersion)
    {
        Text = "Atualização disponível";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        TopMost = true;
        ClientSize = new Size(440, 300);
        Font = new Font("Segoe UI", 9f);

        var title = new Label
        {
            Text = $"Nova versão disponível: {update.Version}",
            Font = new Font("Segoe UI", 11f, FontStyle.Bold),
            Location = new Point(16, 16),
            Size = new Size(408, 26)
        };

        var current = new Label
        {
            Text = $"Esta máquina está na versão {currentVersion}.",
            ForeColor = Color.FromArgb(107, 114, 128),
            Location = new Point(16, 42),
            Size = new Size(408, 20)
        };

        var required = new Label
        {
            Text = update.Required
                ? "Esta atualização é obrigatória. Você pode adiar, mas o aviso volta sempre que o aplicativo abrir."
                : string.Empty,
            ForeColor = Color.FromArgb(180, 83, 9),
            Location = new Point(16, 64),
            Size = new Size(408, 34),
            Visible = update.Required
        };

        // Leaves room for the 34-pixel warning label (64 + 34 = 98) only when that label is shown.
        var notesTop = update.Required ? 102 : 70;
        // Height is 300 - top - 88, so the box always ends at y 212 (102 + 110 or 70 + 142). That
        // keeps it above the checkbox at 232 and the buttons at 260.
        var notes = new TextBox
        {
            Text = string.IsNullOrWhiteSpace(update.Notes) ? "Correções e melhorias." : update.Notes,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BackColor = Color.FromArgb(244, 246, 251),
            BorderStyle = BorderStyle.FixedSingle,
            TabStop = false,
            Location = new Point(16, notesTop),
            Size = new Size(408, 300 - notesTop - 88)
        };

        if (!update.Required)
        {
            _dontRemind = new CheckBox
            {
                Text = "Não lembrar desta versão",
                Location = new Point(16, 232),
                Size = new Size(220, 24)
            };
            Controls.Add(_dontRemind);
        }

        var updateNow = new Button
        {
            Text = "Atualizar agora",
            DialogResult = DialogResult.OK,
            Location = new Point(236, 260),
            Size = new Size(110, 30)
        };

        var later = new Button
        {
            Text = "Agora não",
            DialogResult = DialogResult.Cancel,
            Location = new Point(352, 260),
            Size = new Size(88, 30)
        };

        // Botões alinhados à direita.
        later.Left = ClientSize.Width - later.Width - 16;
        // Overrides the initializer positions using the client width. Later goes to 440 - 88 - 16
        // = 336, and Update now to 336 - 110 - 8 = 218.
        updateNow.Left = later.Left - updateNow.Width - 8;

        Controls.Add(title);
        Controls.Add(current);
        Controls.Add(required);
        Controls.Add(notes);
        Controls.Add(updateNow);
        Controls.Add(later);

        // Enter presses the update button and Esc presses the later button, closing with OK or
        // Cancel respectively.
        AcceptButton = updateNow;
        CancelButton = later;
    }
}
