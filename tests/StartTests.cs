/*
 * Tests for creating, unlocking and locking the vault, run through Program.Run with Dialogs
 * answering each window as it opens. Login fills the login form's password fields and clicks its
 * go button; confirm stays empty when unlocking an existing vault.
 */
using Welvatro.Forms;
using static Welvatro.Tests.Dialogs;

namespace Welvatro.Tests;

/// <summary>Create, unlock and lock, from the program's start (Program.Run).</summary>
public class StartTests
{
    internal static void Login(Form login, string password, string confirm = "")
    {
        Set(login, "_password", password);
        Set(login, "_confirm", confirm);
        Field<Button>(login, "_go").PerformClick();
    }

    [Fact]
    public void Create_RefusesShortOrMismatchedPasswordsThenOpensTheNewVault()
    {
        var vault = Sandbox.FreshStart();
        // Handlers: three tries in the login form, OK for the two errors, No to the recovery
        // prompt, then close the main window.
        using (var dialogs = new Dialogs(
            login => { Login(login, "abc", "abc"); Login(login, "secret1", "secret2"); Login(login, "secret1", "secret1"); },
            Answer(DialogResult.OK), Answer(DialogResult.OK),
            Answer(DialogResult.No),
            main => main.Close()))
        {
            Program.Run(vault);
            // A 3-character password is below the 6-character minimum, and mismatched entries are
            // refused.
            Assert.Equal(new[] { "Please use at least 6 characters for the master password.", "The two passwords do not match." }, dialogs.Messages.Take(2));
            Assert.StartsWith("Set up password recovery now?", dialogs.Messages[2]);
        }
        // The main window closed normally, not by a lock, so Run returns with the vault still
        // open; a new Vault confirms the file was written.
        Assert.True(vault.IsOpen);
        Assert.True(new Data.Vault().TryUnlock("secret1"));
    }

    [Fact]
    public void Unlock_RefusesAWrongPasswordAndOpensWithTheRightOne()
    {
        var vault = Sandbox.ExistingVault("secret1", v => v.Store.Clients.Add(new Models.Client { Name = "Ravi" }));
        var clients = 0;
        // The client count is read while the main window is open, right after the unlock.
        using (var dialogs = new Dialogs(
            login => { Login(login, "wrong-one"); Login(login, "secret1"); },
            Answer(DialogResult.OK),
            main => { clients = vault.Store.Clients.Count; main.Close(); }))
        {
            Program.Run(vault);
            Assert.Equal(new[] { "Wrong master password." }, dialogs.Messages);
        }
        Assert.Equal(1, clients);
    }

    [Fact]
    public void Lock_ByButtonKeyAndIdleGoesBackToTheLogin()
    {
        var vault = Sandbox.ExistingVault("secret1");
        var openAtLogin = new List<bool>();
        Form? mainForm = null;
        // Three rounds, each locked a different way: the toolbar button, Ctrl+L, and the idle
        // timeout while an edit dialog is open.
        using (new Dialogs(
            login => Login(login, "secret1"),
            main => ClickTool(main, "Lock"),
            login => { openAtLogin.Add(vault.IsOpen); Login(login, "secret1"); },
            main => Call(main, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.L)),
            login => { openAtLogin.Add(vault.IsOpen); Login(login, "secret1"); },
            main => { mainForm = main; ClickTool(main, "Add client"); },
            edit =>
            {
                // Ten minutes (the default) without a key or a mouse move, with a dialog open.
                Set(edit, "_name", "Kamal");
                // Last activity set exactly at the limit is enough to lock.
                SetField(mainForm!, "_lastActivity", DateTime.Now.AddMinutes(-10));
                Call(mainForm!, "CheckIdle", mainForm!, EventArgs.Empty);
            },
            login => { openAtLogin.Add(vault.IsOpen); login.Close(); }))
        {
            Program.Run(vault);
        }
        // The vault was closed each time the login came back.
        Assert.Equal(new[] { false, false, false }, openAtLogin);
        var reread = new Data.Vault();
        Assert.True(reread.TryUnlock("secret1"));
        // The name typed into the edit dialog that the idle lock interrupted was never saved.
        Assert.Empty(reread.Store.Clients);
    }
}
