/*
 * Collects a username and password and connects through an async sign-in. On success it exposes
 * the connected client and either saves or deletes the stored login for that server. The form owns
 * the client until sign-in succeeds: closing without success disposes it, while success sets
 * DialogResult to OK and leaves disposal to the caller. A cancellation source tied to the form
 * aborts a pending connection when the window closes.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace BrameRia;

sealed class LoginForm : Form
{
    const string DefaultServerAddress = "https://desk.eltavik.foundation";

    public Mesh.MeshClient? Client { get; private set; }
    /// <summary>
    /// A non-empty environment variable overrides the built-in address. It is read again on each
    /// access, so reading, deleting, saving and connecting each use the value current at that
    /// moment.
    /// </summary>
    public string ServerAddress => Environment.GetEnvironmentVariable("ZYRON_SERVER") is { Length: > 0 } address ? address : DefaultServerAddress;
    public string Username => user.Text.Trim();
    readonly TextBox user = new() { Dock = DockStyle.Fill };
    readonly TextBox password = new() { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
    readonly CheckBox remember = new() { Text = "Remember login on this Windows account", AutoSize = true, Checked = true };
    readonly Label status = new() { Dock = DockStyle.Fill, ForeColor = Theme.Muted, AutoEllipsis = true };
    readonly Button signIn = Theme.Button("Sign in", Theme.Green), forget = Theme.Button("Forget saved login", Theme.Muted);
    readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// busy blocks a second sign-in while one is running; accepted marks that the caller now owns
    /// Client.
    /// </summary>
    bool busy, accepted;

    public LoginForm(bool loadSaved = true)
    {
        Theme.Apply(this);
        Text = "Zyron - Sign in";
        ClientSize = new(520, 330);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(24), ColumnCount = 1, RowCount = 10 };
        panel.Controls.Add(new Label { Text = "Zyron", Font = new("Segoe UI", 24, FontStyle.Bold), ForeColor = Theme.Blue, Dock = DockStyle.Fill });
        panel.RowStyles.Add(new(SizeType.Absolute, 60));
        AddField(panel, "Username", user); AddField(panel, "Password", password);
        panel.Controls.Add(remember); panel.RowStyles.Add(new(SizeType.Absolute, 32));
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = false, WrapContents = false };
        actions.Controls.Add(signIn); actions.Controls.Add(forget); panel.Controls.Add(actions); panel.RowStyles.Add(new(SizeType.Absolute, 48));
        panel.Controls.Add(status); panel.RowStyles.Add(new(SizeType.Percent, 100)); Controls.Add(panel);
        AcceptButton = signIn;
        // Saved logins are looked up by server address, so a different override shows a different
        // saved login.
        if (loadSaved) ReadSaved();
        signIn.Click += async (_, _) => await SignInAsync();
        forget.Click += (_, _) =>
        {
            try { CredentialStore.Delete(ServerAddress); password.Clear(); status.Text = "Saved login removed."; }
            catch (Exception ex) when (ex is ArgumentException or Win32Exception) { status.Text = ex.Message; }
        };
        // Cancelling here stops an in-flight ConnectAsync, which received this source's token.
        FormClosing += (_,_) => lifetime.Cancel();
        // The password box is cleared on close so the secret does not stay in the control.
        FormClosed += (_, _) => { password.Clear(); if (!accepted && Client is not null) _ = Client.DisposeAsync(); };
    }

    static void AddField(TableLayoutPanel panel, string label, Control field)
    { panel.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.BottomLeft }); panel.RowStyles.Add(new(SizeType.Absolute, 24));
      field.Margin = new(0,5,0,0); panel.Controls.Add(field); panel.RowStyles.Add(new(SizeType.Absolute, 34)); }
    /// <summary>
    /// A missing entry leaves both fields empty. An ArgumentException from the store is ignored and
    /// the form starts blank.
    /// </summary>
    void ReadSaved() { password.Clear(); try { var saved = CredentialStore.Read(ServerAddress); user.Text = saved?.Username ?? ""; password.Text = saved?.Password ?? ""; } catch (ArgumentException) { } }

    async Task SignInAsync()
    {
        if (busy) return;
        // Values are captured before any await, so edits made during the attempt can't change what
        // is connected or saved.
        string serverAddress = ServerAddress, username = user.Text.Trim(), secret = password.Text, previousStatus = status.Text;
        if (serverAddress.Length == 0 || username.Length == 0) { status.Text = "Fill in the username and password."; return; }
        // The attempt is refused before connecting, so the remember option can't be requested on a
        // system where it can't be honored.
        if (remember.Checked && !CredentialStore.IsSupported) { status.Text = CredentialStore.UnsupportedReason; return; }
        try
        {
            busy = true; UseWaitCursor = true; signIn.Enabled = forget.Enabled = user.Enabled = password.Enabled = false; status.Text = "Signing in...";
            // A client left from an earlier attempt is disposed before it is replaced.
            if (Client is not null) await Client.DisposeAsync();
            // If this step or any later one throws, the catch below disposes and clears Client and
            // shows the error text, so a failed attempt leaves no client behind.
            Client = await Zyron.ConnectAsync(serverAddress, username, secret, lifetime.Token);
            Client.GenerateNodeIdIfMissing("zyrax");
            Client.SaveNodeId();
            status.Text = "Signed in.";
            // A failure to save or delete the stored login only shows a warning; the sign-in still
            // completes.
            if (remember.Checked)
            try { CredentialStore.Save(serverAddress, username, secret); }
            catch (Exception ex) { MessageBox.Show(this, "You are signed in, but the login was not saved: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            else { try { CredentialStore.Delete(serverAddress); } catch (Exception ex) { MessageBox.Show(this, "You are signed in, but the old saved login was not removed: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); } }
            accepted = true; DialogResult = DialogResult.OK; Close();
        }
        catch (Exception ex) { if (Client is not null) { var abandoned = Client; Client = null; await abandoned.DisposeAsync(); } status.Text = ex.Message; }
        finally { busy = false; UseWaitCursor = false; signIn.Enabled = forget.Enabled = user.Enabled = password.Enabled = true; if (!accepted && status.Text == "Signing in...") status.Text = previousStatus; }
    }
}
