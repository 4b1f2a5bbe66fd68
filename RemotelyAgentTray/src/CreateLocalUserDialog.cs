/*
 * Modal form that collects a username, a password and an administrator choice. The Create button
 * checks that the name and password are not empty and only then closes with OK; on failure a
 * message box appears and the form stays open. After ShowDialog returns OK, the caller reads the
 * values from Username, Password and IsAdministrator. Cancel and Escape close with Cancel.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Remotely.Agent.Tray;

internal class CreateLocalUserDialog : Form
{
    private readonly TextBox _usernameBox;
    private readonly TextBox _passwordBox;
    private readonly CheckBox _administratorBox;

    public CreateLocalUserDialog()
    {
        Text = "Criar usuário local";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ClientSize = new Size(380, 210);

        var infoLabel = new Label
        {
            Text = "O usuário será criado no computador remoto.",
            Location = new Point(14, 14),
            Size = new Size(350, 20)
        };

        var usernameLabel = new Label
        {
            Text = "Nome de usuário",
            Location = new Point(14, 44),
            Size = new Size(120, 20)
        };

        _usernameBox = new TextBox
        {
            Location = new Point(14, 64),
            Size = new Size(350, 24),
            MaxLength = 20
        };

        var passwordLabel = new Label
        {
            Text = "Senha",
            Location = new Point(14, 94),
            Size = new Size(120, 20)
        };

        _passwordBox = new TextBox
        {
            Location = new Point(14, 114),
            Size = new Size(350, 24),
            UseSystemPasswordChar = true
        };

        _administratorBox = new CheckBox
        {
            Text = "Adicionar ao grupo de administradores",
            Location = new Point(14, 144),
            Size = new Size(350, 24)
        };

        var cancelButton = new Button
        {
            Text = "Cancelar",
            DialogResult = DialogResult.Cancel,
            Location = new Point(196, 174),
            Size = new Size(80, 26)
        };

        var createButton = new Button
        {
            Text = "Criar",
            Location = new Point(284, 174),
            Size = new Size(80, 26)
        };

        // The Create button has no DialogResult of its own, so Enter, through AcceptButton, runs
        // these checks instead of closing straight away.
        createButton.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(Username))
            {
                MessageBox.Show(this, "Informe o nome de usuário.", Text);
                return;
            }

            // The password only has to be non-empty; spaces alone pass and nothing is trimmed.
            if (string.IsNullOrEmpty(Password))
            {
                MessageBox.Show(this, "Informe a senha.", Text);
                return;
            }

            DialogResult = DialogResult.OK;
            Close();
        };

        Controls.AddRange(new Control[]
        {
            infoLabel,
            usernameLabel,
            _usernameBox,
            passwordLabel,
            _passwordBox,
            _administratorBox,
            cancelButton,
            createButton
        });

        AcceptButton = createButton;
        CancelButton = cancelButton;
    }

    /// <summary>
    /// The username is trimmed, while Password returns the text exactly as typed.
    /// </summary>
    public string Username => _usernameBox.Text.Trim();

    public string Password => _passwordBox.Text;

    public bool IsAdministrator => _administratorBox.Checked;
}
