/*
 * Shows the sign-in dialog and, only when it returns OK, runs the main window with the signed-in
 * client and the loaded device preferences.
 */
namespace BrameRia;

static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Mesh.MeshClient? client;
        using (var login = new LoginForm())
            client = login.ShowDialog() == DialogResult.OK ? login.Client : null;
        if (client is not null) Application.Run(new MainForm(client, DevicePreferences.Load()));
    }
}
