/*
 * UI tests for adding and editing PCs, connecting, and the settings dialog, driven through
 * MainForm's private members. The tool programs under stubs/ are expected to write each command
 * line they receive to stubs/out/<tool>.log, which the connect test reads back; Dialogs hands each
 * modal window that opens, in order, to the next handler passed to it.
 */
using Welvatro.Models;
using static Welvatro.Tests.Dialogs;
using static Welvatro.Tests.MainTests;

namespace Welvatro.Tests;

/// <summary>PCs, connecting through the AnyDesk and RustDesk stand-ins in stubs/, and settings.</summary>
public class ConnectTests
{
    static string Log(string tool) => Path.Combine(Sandbox.RepoFolder("stubs"), "out", tool + ".log");

    /// <summary>
    /// The tools run as separate processes, so this polls every 100 ms for about ten seconds until
    /// the log has count lines, then returns whatever lines exist so a failing assert shows what
    /// arrived.
    /// </summary>
    static string[] WaitForLines(string tool, int count)
    {
        for (var waited = 0; waited < 100; waited++)
        {
            if (File.Exists(Log(tool)) && File.ReadAllLines(Log(tool)).Length >= count) return File.ReadAllLines(Log(tool));
            Thread.Sleep(100);
        }
        return File.Exists(Log(tool)) ? File.ReadAllLines(Log(tool)) : Array.Empty<string>();
    }

    [Fact]
    public void AddAndEditPc_RequiresALabelAndDatesAChangedPassword()
    {
        using var main = Open(Vault(_ => { }));
        Select(main, "Nimal");
        using (var dialogs = new Dialogs(
            edit =>
            {
                // Saving with an empty label raises the required-label message, answered by the
                // Answer(OK) handler, and leaves the dialog open for the second try.
                Set(edit, "_label", "");
                ClickButton(edit, "Save");
                Set(edit, "_label", "Office");
                // Index 1 is RemoteTool.RustDesk.
                Field<ComboBox>(edit, "_tool").SelectedIndex = 1;
                Set(edit, "_remoteId", "555666777");
                ClickButton(edit, "Save");
            },
            Answer(DialogResult.OK)))
        {
            ClickTool(main, "Add PC");
            Assert.Equal(new[] { "PC label is required." }, dialogs.Messages);
        }
        var office = PcOf(main, "Nimal");
        // The password was never touched, so PasswordUpdated stays null.
        Assert.Equal((RemoteTool.RustDesk, "555666777", (DateTime?)null), (office.Tool, office.AnyDeskId, office.PasswordUpdated));

        Select(main, "Office");
        // Cancel after typing a password must leave the Pc unchanged; the same edit saved must set
        // the password and its date.
        using (new Dialogs(edit => { Set(edit, "_password", "changed"); ClickButton(edit, "Cancel"); }))
            ClickTool(main, "Edit");
        Assert.Equal("", office.Password);
        using (new Dialogs(edit => { Set(edit, "_password", "changed"); ClickButton(edit, "Save"); }))
            ClickTool(main, "Edit");
        Assert.Equal("changed", office.Password);
        Assert.NotNull(office.PasswordUpdated);
    }

    /// <summary>
    /// Reads the only PC of the named client straight from the vault the form holds.
    /// </summary>
    static Pc PcOf(Forms.MainForm main, string client) =>
        Field<Data.Vault>(main, "_vault").Store.Clients.Single(c => c.Name == client).Pcs.Single();

    [Fact]
    public void Connect_StartsTheToolWithIdAndPasswordAndLogsIt()
    {
        foreach (var tool in new[] { "anydesk", "rustdesk" }) File.Delete(Log(tool));
        var stubs = Sandbox.RepoFolder("stubs");
        var vault = Vault(v =>
        {
            v.Store.Settings.AnyDeskPath = Path.Combine(stubs, "anydesk");
            v.Store.Settings.RustDeskPath = Path.Combine(stubs, "rustdesk");
            // The second seeded client gets a RustDesk PC whose password contains a space, which
            // checks the quoting.
            v.Store.Clients[1].Pcs.Add(new Pc { Label = "Office", Tool = RemoteTool.RustDesk, AnyDeskId = "555666777", Password = "pw 2" });
        });
        using var main = Open(vault);
        var tree = Field<TreeView>(main, "_tree");

        // Three ways to connect: the toolbar button on the AnyDesk PC, then Enter and a
        // double-click on the RustDesk PC.
        Select(main, "Till");
        ClickTool(main, "Connect");
        Select(main, "Office");
        Call(tree, "OnKeyDown", new KeyEventArgs(Keys.Enter));
        Call(tree, "OnNodeMouseDoubleClick", new TreeNodeMouseClickEventArgs(tree.SelectedNode, MouseButtons.Left, 2, 0, 0));

        // AnyDesk's log shows the password arriving on standard input, not on the command line.
        Assert.Equal(new[] { "123456789 --with-password | password: pw1" }, WaitForLines("anydesk", 1));
        Assert.Equal(new[] { "--connect 555666777 --password pw 2", "--connect 555666777 --password pw 2" }, WaitForLines("rustdesk", 2));
        // Each connection is logged once, and the history list counts the two made to the selected
        // PC.
        Assert.Equal(3, vault.Store.Logs.Count);
        Assert.Equal(2, Field<ListView>(main, "_history").Items.Count);
        Assert.DoesNotContain("Last used  : never", Field<Label>(main, "_details").Text);

        // With no tool found, the user is told and nothing is logged.
        vault.Store.Settings.RustDeskPath = Path.Combine(stubs, "missing");
        using (var dialogs = new Dialogs(Answer(DialogResult.OK)))
        {
            ClickTool(main, "Connect");
            Assert.Equal(new[] { Services.RemoteLauncher.MissingMessage(RemoteTool.RustDesk) }, dialogs.Messages);
        }
        Assert.Equal(3, vault.Store.Logs.Count);
    }

    [Fact]
    public void Settings_AreSavedOnOkOnly()
    {
        var vault = Vault(_ => { });
        using var main = Open(vault);
        using (new Dialogs(settings => { Set(settings, "_anyDesk", "/opt/anydesk"); Field<NumericUpDown>(settings, "_autoLock").Value = 0; ClickButton(settings, "Cancel"); }))
            ClickTool(main, "Settings");
        // Cancel wrote nothing, so the seeded default of 10 minutes is still in place.
        Assert.Equal(10, vault.Store.Settings.AutoLockMinutes);

        using (new Dialogs(settings =>
        {
            Set(settings, "_anyDesk", "/opt/anydesk");
            Set(settings, "_rustDesk", "/opt/rustdesk");
            Field<NumericUpDown>(settings, "_autoLock").Value = 0;
            ClickButton(settings, "OK");
        }))
            ClickTool(main, "Settings");

        // A second Vault reading the file proves that OK also saved to disk.
        var saved = new Data.Vault();
        Assert.True(saved.TryUnlock("secret1"));
        Assert.Equal(("/opt/anydesk", "/opt/rustdesk", 0), (saved.Store.Settings.AnyDeskPath, saved.Store.Settings.RustDeskPath, saved.Store.Settings.AutoLockMinutes));

        // Auto-lock 0 is off: a long idle time does not lock.
        SetField(main, "_lastActivity", DateTime.Now.AddHours(-1));
        Call(main, "CheckIdle", main, EventArgs.Empty);
        Assert.False(main.LockRequested);
    }
}
