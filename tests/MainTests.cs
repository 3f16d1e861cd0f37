/*
 * UI tests for the client tree, search, details, history, client editing, deletion, clipboard,
 * shortcut import and backup. The helpers are shared with the other test classes: Vault builds a
 * saved vault with two seeded clients, one holding an AnyDesk PC; Open unlocks it and shows
 * MainForm; Select picks a tree node by text; and Reread unlocks a fresh Vault from disk, so a
 * test sees only what was saved.
 */
using Welvatro.Data;
using Welvatro.Forms;
using Welvatro.Models;
using static Welvatro.Tests.Dialogs;

namespace Welvatro.Tests;

/// <summary>The client list and its actions, on MainForm as Program opens it.</summary>
public class MainTests
{
    /// <summary>
    /// fill runs after the seed data is added, so callers can change the seeded clients; the tests
    /// later read these changes back from disk.
    /// </summary>
    internal static Vault Vault(Action<Vault> fill) => Sandbox.ExistingVault("secret1", v =>
    {
        var till = new Pc { Label = "Till", AnyDeskId = "123456789", Password = "pw1" };
        v.Store.Clients.Add(new Client { Name = "Ravi", ShopName = "Ravi Stores", Group = "Kandy", Pcs = { till } });
        v.Store.Clients.Add(new Client { Name = "Nimal", Group = "Colombo-3" });
        fill(v);
    });

    internal static MainForm Open(Vault vault)
    {
        // MainForm is built on an unlocked vault, as after the login.
        Assert.True(vault.TryUnlock("secret1"));
        var main = new MainForm(vault);
        main.Show();
        return main;
    }

    internal static void Select(MainForm main, string text)
    {
        // Flattens the tree with each node ahead of its children.
        IEnumerable<TreeNode> All(TreeNodeCollection nodes) => nodes.Cast<TreeNode>().SelectMany(n => All(n.Nodes).Prepend(n));
        var tree = Field<TreeView>(main, "_tree");
        // Matches by prefix because group and client nodes carry extra text such as counts; Single
        // fails if no node, or more than one, starts with the text.
        tree.SelectedNode = All(tree.Nodes).Single(n => n.Text.StartsWith(text));
    }

    static Store Reread()
    {
        var vault = new Vault();
        Assert.True(vault.TryUnlock("secret1"));
        return vault.Store;
    }

    [Fact]
    public void ClientList_GroupsSearchesAndShowsDetailsAndHistory()
    {
        // Adds a third client without a group and one logged connection for the seeded PC.
        var vault = Vault(v => { v.Store.Clients.Add(new Client { Name = "Amal" }); v.LogConnection(v.Store.Clients[0], v.Store.Clients[0].Pcs[0]); });
        using var main = Open(vault);
        var tree = Field<TreeView>(main, "_tree");
        // Groups come in this order with a client count each, and a client with no group lands
        // under Ungrouped.
        Assert.Equal(new[] { "Colombo-3  (1)", "Kandy  (1)", "Ungrouped  (1)" }, tree.Nodes.Cast<TreeNode>().Select(n => n.Text));

        Call(main, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.F));
        var search = Field<TextBox>(main, "_search");
        Assert.True(search.Focused);
        // 2345 is part of the seeded PC's remote ID, so search also matches PC IDs and only that
        // client's group remains.
        search.Text = "2345";
        Assert.Equal("Kandy  (1)", tree.Nodes.Cast<TreeNode>().Single().Text);

        Select(main, "Till");
        Assert.Contains("Remote ID  : 123456789", Field<Label>(main, "_details").Text);
        // Column 1 of a history row is the PC label.
        Assert.Equal("Till", Field<ListView>(main, "_history").Items.Cast<ListViewItem>().Single().SubItems[1].Text);
    }

    [Fact]
    public void AddAndEditClient_RequiresANameAndSaves()
    {
        using var main = Open(Vault(_ => { }));
        // The first Save with a blank name shows the error, answered by Answer(OK), and the dialog
        // stays open for the valid second Save.
        using (var dialogs = new Dialogs(
            edit => { Set(edit, "_name", " "); ClickButton(edit, "Save"); Set(edit, "_name", "Kamal"); Set(edit, "_group", "Galle"); ClickButton(edit, "Save"); },
            Answer(DialogResult.OK)))
        {
            ClickTool(main, "Add client");
            Assert.Equal(new[] { "Client name is required." }, dialogs.Messages);
        }
        Select(main, "Kamal");
        // Editing only the city keeps the group that was set when the client was added.
        using (new Dialogs(edit => { Set(edit, "_city", "Galle Fort"); ClickButton(edit, "Save"); }))
            ClickTool(main, "Edit");

        var kamal = Reread().Clients.Single(c => c.Name == "Kamal");
        Assert.Equal(("Galle", "Galle Fort"), (kamal.Group, kamal.City));
    }

    [Fact]
    public void Delete_RemovesAPcThenAClientOnlyWhenConfirmed()
    {
        using var main = Open(Vault(_ => { }));
        Select(main, "Till");
        // The first delete is declined and must leave the PC; the second is confirmed.
        using (new Dialogs(Answer(DialogResult.No), Answer(DialogResult.Yes)))
        {
            ClickTool(main, "Delete");
            Assert.Single(Reread().Clients[0].Pcs);
            ClickTool(main, "Delete");
        }
        Assert.Empty(Reread().Clients[0].Pcs);

        Select(main, "Nimal");
        using (var dialogs = new Dialogs(Answer(DialogResult.Yes), Answer(DialogResult.OK)))
        {
            // Deleting the selected client clears the selection, after which Add PC refuses with a
            // message.
            ClickTool(main, "Delete");
            Assert.Equal("Nothing selected", Field<Label>(main, "_title").Text);
            ClickTool(main, "Add PC");
            Assert.Equal("Select a client first.", dialogs.Messages.Last());
        }
        Assert.Equal("Ravi", Reread().Clients.Single().Name);
    }

    [Fact]
    public void Copy_PutsTheIdAndThePasswordOnTheClipboard()
    {
        using var main = Open(Vault(_ => { }));
        Select(main, "Till");
        ClickTool(main, "Copy ID");
        Assert.Equal("123456789", Clipboard.GetText());
        // Each copy replaces the clipboard text.
        ClickTool(main, "Copy password");
        Assert.Equal("pw1", Clipboard.GetText());
    }

    [Fact]
    public void ImportShortcuts_AddsNewIdsAndSkipsKnownOnes()
    {
        var folder = Path.Combine(Path.GetTempPath(), "welvatro-shortcuts-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // Both ID forms are used, with and without a separating dash; a name with no ID is not
        // offered at all.
        foreach (var name in new[] { "Acme Traders - 987654321.lnk", "Ravi 123456789.lnk", "readme.lnk" })
            File.WriteAllText(Path.Combine(folder, name), "");

        using var main = Open(Vault(_ => { }));
        var rows = new List<(string, bool)>();
        using (new Dialogs(
            import =>
            {
                Set(import, "_folder", folder);
                ClickButton(import, "Scan folder");
                rows.AddRange(Field<ListView>(import, "_list").Items.Cast<ListViewItem>().Select(i => (i.Text, i.Checked)));
                // Even when forced on, the row whose ID a stored PC already has is skipped on
                // import.
                foreach (ListViewItem item in Field<ListView>(import, "_list").Items) item.Checked = true;
                ClickButton(import, "Import selected");
            },
            Answer(DialogResult.OK)))
        {
            ClickTool(main, "Import shortcuts");
        }

        // The ID already on file is offered unchecked.
        Assert.Equal(new[] { ("Acme Traders", true), ("Ravi", false) }, rows);
        var clients = Reread().Clients;
        // Two seeded clients plus the one new import make 3.
        Assert.Equal(3, clients.Count);
        var acme = clients.Single(c => c.Name == "Acme Traders");
        // Imported clients go into a group named Imported.
        Assert.Equal(("Imported", "987654321"), (acme.Group, acme.Pcs.Single().AnyDeskId));
    }

    [Fact]
    public void BackupAndRestore_ReplaceOrMergeAndAWrongPasswordIsReported()
    {
        var vault = Vault(_ => { });
        Assert.True(vault.TryUnlock("secret1"));
        vault.LogConnection(vault.Store.Clients[0], vault.Store.Clients[0].Pcs[0]);
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".dscbak");
        vault.ExportBackup(file, "backup1");
        vault.Store.Clients[0].City = "Kandy town";
        vault.Store.Clients.Add(new Client { Name = "Later" });
        vault.Save();

        // A wrong backup password returns -1 and leaves the saved data untouched, still 3 clients.
        Assert.Equal(-1, vault.ImportBackup(file, "wrong-password", replaceAll: true));
        Assert.Equal(3, Reread().Clients.Count);

        // Merging returns the backup's client count; the client added later survives, while a
        // client present in both takes its values from the backup, so the city edit is gone.
        Assert.Equal(2, vault.ImportBackup(file, "backup1", replaceAll: false));
        var merged = Reread().Clients;
        Assert.Equal(3, merged.Count);
        Assert.Equal("", merged.Single(c => c.Name == "Ravi").City);
        // The merge does not duplicate the logged connection.
        Assert.Single(Reread().Logs);

        // Replacing drops the later client and restores the backup's order.
        Assert.Equal(2, vault.ImportBackup(file, "backup1", replaceAll: true));
        Assert.Equal(new[] { "Ravi", "Nimal" }, Reread().Clients.Select(c => c.Name));
    }
}
