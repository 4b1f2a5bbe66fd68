/*
 * Small modal form that asks for the unattended-access password in a masked text box. Its Save and
 * Cancel buttons carry DialogResult values that close the form, and AcceptButton and CancelButton
 * map Enter and Escape to them. The caller reads Password after ShowDialog returns OK.
 */
using System.Drawing;

namespace Remotely.Agent.Tray;

internal class UnattendedPasswordDialog : Form
{
    private readonly System.Windows.Forms.TextBox _passwordBox;

    /// <summary>
    /// Read live from the box, untrimmed and unvalidated, so an empty string is a possible result.
    /// </summary>
    public string Password => _passwordBox.Text;

    public UnattendedPasswordDialog()
    {
        Text = "Acesso não supervisionado";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(320, 140);

        var label = new System.Windows.Forms.Label
        {
            Text = "Defina uma senha para permitir conexões sem precisar aceitar manualmente.\nDeixe em branco para exigir aprovação em toda conexão.",
            Location = new Point(12, 12),
            Size = new Size(296, 50),
        };

        // UseSystemPasswordChar masks the input with the system's password glyph.
        _passwordBox = new System.Windows.Forms.TextBox
        {
            Location = new Point(12, 68),
            Size = new Size(296, 23),
            UseSystemPasswordChar = true,
        };

        var saveButton = new System.Windows.Forms.Button
        {
            Text = "Salvar",
            DialogResult = DialogResult.OK,
            Location = new Point(152, 100),
            Size = new Size(75, 28),
        };

        var cancelButton = new System.Windows.Forms.Button
        {
            Text = "Cancelar",
            DialogResult = DialogResult.Cancel,
            Location = new Point(233, 100),
            Size = new Size(75, 28),
        };

        Controls.Add(label);
        Controls.Add(_passwordBox);
        Controls.Add(saveButton);
        Controls.Add(cancelButton);

        AcceptButton = saveButton;
        CancelButton = cancelButton;
    }
}
