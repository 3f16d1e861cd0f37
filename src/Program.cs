/*
 * Entry point that sets up Windows Forms and hands one Vault to Run, which alternates between the
 * login dialog and the main window as long as the user locks instead of closing.
 */
using Welvatro.Data;
using Welvatro.Forms;
namespace Welvatro;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Run(new Vault());
    }

    /// <summary>Login, then the client list; a lock goes back to the login.</summary>
    internal static void Run(Vault vault)
    {
        while (true)
        {
            using (var login = new LoginForm(vault))
                if (login.ShowDialog() != DialogResult.OK) return;

            using var main = new MainForm(vault);
            Application.Run(main);
            // Closing the main window any other way ends Run with the vault still open.
            if (!main.LockRequested) return;
            vault.Lock();
        }
    }
}
