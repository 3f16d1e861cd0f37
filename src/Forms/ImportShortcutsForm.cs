/*
 * Scans one folder for .lnk files, pulls an AnyDesk ID and a client name out of each file name,
 * and lists the results with checkboxes so the chosen ones can be added to the vault as new
 * clients. The constructor builds the dialog and runs Scan once on the default folder. Scan
 * rebuilds both _found and the list view from scratch, and attaches each Found record to its row
 * through Tag. Import reads only those row tags, skips any ID the vault or an earlier file already
 * had, adds one Client per row and saves the vault once at the end.
 */
using System.Text.RegularExpressions;
using Welvatro.Data;
using Welvatro.Models;

namespace Welvatro.Forms;

/// <summary>
/// Turns an existing folder full of AnyDesk shortcuts into Welvatro
/// clients. That folder usually holds one shortcut per client, each named
/// with the client and the AnyDesk ID - for example
/// <c>Client name 123456789.lnk</c>.
/// </summary>
/// <remarks>
/// Only the file NAME is read - no Windows API needed. Passwords are never
/// stored inside a shortcut, so those are still typed in afterwards.
/// </remarks>
public class ImportShortcutsForm : Form
{
    /// <summary>An AnyDesk ID is an 8-10 digit number.</summary>
    private static readonly Regex IdPattern = new(@"(\d{8,10})", RegexOptions.Compiled);

    private readonly Vault _vault;
    /// <summary>
    /// Results of the latest Scan, in display order; it is cleared at the start of every scan, so
    /// results from two folders never mix.
    /// </summary>
    private readonly List<Found> _found = new();

    private readonly TextBox _folder = Ui.Field(90, 16, 330, false);
    private readonly TextBox _group = Ui.Field(90, 48, 150, false);
    /// <summary>
    /// Each row's checkbox decides what Import takes; rows for already-known IDs start unchecked,
    /// and Import ignores them even if they are ticked by hand.
    /// </summary>
    private readonly ListView _list = new() { Left = 16, Top = 108, Width = 610, Height = 260, View = View.Details, CheckBoxes = true, FullRowSelect = true };
    private readonly Label _summary = new() { Left = 16, Top = 376, Width = 400, Height = 20, ForeColor = Color.Gray };

    public ImportShortcutsForm(Vault vault)
    {
        _vault = vault;

        Text = "Import AnyDesk desktop shortcuts";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(645, 455);
        BackColor = Color.White;

        // Defaults to the current user's desktop, which the Scan call at the end of the
        // constructor reads straight away.
        _folder.Text = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        _group.Text = "Imported";

        var browse = new Button { Text = "...", Left = 428, Top = 15, Width = 40, Height = 25 };
        browse.Click += (_, _) =>
        {
            using var dialog = new FolderBrowserDialog { SelectedPath = _folder.Text };
            if (dialog.ShowDialog(this) == DialogResult.OK) _folder.Text = dialog.SelectedPath;
        };

        var scan = new Button { Text = "Scan folder", Left = 478, Top = 14, Width = 110, Height = 27 };
        scan.Click += (_, _) => Scan();

        var hint = new Label
        {
            Text = "Welvatro reads only the shortcut file names, which normally look like\n\"Client name 123456789.lnk\". Passwords are never stored in a shortcut,\nso open each PC afterwards and add its Unattended Access password.",
            Left = 16, Top = 74, Width = 610, Height = 30, ForeColor = Color.Gray,
            Font = new Font("Segoe UI", 7.5f)
        };

        _list.Columns.Add("Client name", 230);
        _list.Columns.Add("AnyDesk ID", 110);
        _list.Columns.Add("Shortcut file", 250);

        var selectAll = new Button { Text = "Select all", Left = 16, Top = 404, Width = 95, Height = 30 };
        selectAll.Click += (_, _) => SetAll(true);
        var selectNone = new Button { Text = "Select none", Left = 118, Top = 404, Width = 95, Height = 30 };
        selectNone.Click += (_, _) => SetAll(false);
        var importBtn = Ui.PrimaryButton("Import selected", 140);
        importBtn.Left = 395; importBtn.Top = 404;
        importBtn.Click += (_, _) => Import();
        var close = new Button { Text = "Close", Left = 545, Top = 404, Width = 85, Height = 32, DialogResult = DialogResult.Cancel };

        Controls.AddRange(new Control[]
        {
            _folder, Ui.Caption("Folder", 16, 16), browse, scan,
            _group, Ui.Caption("Put in group", 16, 48),
            hint, _list, _summary, selectAll, selectNone, importBtn, close
        });
        CancelButton = close;
        Scan();
    }

    private void SetAll(bool value)
    {
        // Rows for known IDs are left alone, so Select all never ticks a duplicate.
        foreach (ListViewItem item in _list.Items)
            if (item.Tag is Found f && !f.AlreadyKnown) item.Checked = value;
    }

    private void Scan()
    {
        _found.Clear();
        _list.Items.Clear();
        // An empty or mistyped path also lands here; the list stays empty because of the clears
        // above.
        if (!Directory.Exists(_folder.Text))
        {
            _summary.Text = "That folder does not exist.";
            return;
        }

        // IDs already stored in the vault, across every client and every PC, and IDs met earlier in
        // this scan are compared case-insensitively so that a shortcut for a known PC shows up
        // greyed out and is never imported twice.
        var known = _vault.Store.Clients.SelectMany(c => c.Pcs).Select(p => p.AnyDeskId)
                          .ToHashSet(StringComparer.OrdinalIgnoreCase);

        string[] shortcuts;
        // Only the top level of the folder is read; subfolders are not searched.
        try { shortcuts = Directory.GetFiles(_folder.Text, "*.lnk"); }
        catch (Exception ex) { _summary.Text = "Could not read the folder: " + ex.Message; return; }

        // Sorting by file name makes the list alphabetical, and it decides which of two shortcuts
        // with the same ID counts as the first and which one is greyed out.
        foreach (var path in shortcuts.OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase))
        {
            var name = Path.GetFileNameWithoutExtension(path);
            // The first run of 8 to 10 digits in the name is taken as the ID.
            var match = IdPattern.Match(name);
            if (!match.Success) continue;            // no ID in the name

            var id = match.Groups[1].Value;
            // Every digit run the pattern matches is cut out of the name, then repeated spaces are
            // collapsed and stray separators are trimmed from both ends. Example: "Acme_
            // 123456789" becomes "Acme_" after Trim and "Acme" after the final Trim; a name that
            // is only "123456789" ends up empty and falls back to "AnyDesk 123456789".
            var clientName = IdPattern.Replace(name, " ").Trim();
            clientName = Regex.Replace(clientName, @"\s{2,}", " ").Trim(' ', '-', '_');
            if (string.IsNullOrWhiteSpace(clientName)) clientName = "AnyDesk " + id;

            // HashSet.Add returns false when the ID is already present, so one call both records
            // the ID and sets the duplicate flag.
            _found.Add(new Found
            {
                File = Path.GetFileName(path),
                ClientName = clientName,
                AnyDeskId = id,
                AlreadyKnown = !known.Add(id)
            });
        }

        _list.BeginUpdate();
        foreach (var f in _found)
        {
            // Known rows get a marker in the file column as well as grey text.
            var item = new ListViewItem(new[] { f.ClientName, f.AnyDeskId, f.File + (f.AlreadyKnown ? "   (already in Welvatro)" : "") })
            {
                Tag = f,
                Checked = !f.AlreadyKnown,
                ForeColor = f.AlreadyKnown ? Color.Gray : Color.Black
            };
            _list.Items.Add(item);
        }
        _list.EndUpdate();

        var fresh = _found.Count(f => !f.AlreadyKnown);
        _summary.Text = _found.Count + " shortcut(s) with an AnyDesk ID found, " + fresh + " new.";
    }

    private void Import()
    {
        // Takes rows that are ticked and tagged with a Found record for a new ID; the cast in
        // Select depends on the Where clause having already checked the tag type.
        var chosen = _list.Items.Cast<ListViewItem>()
                          .Where(i => i.Checked && i.Tag is Found f && !f.AlreadyKnown)
                          .Select(i => (Found)i.Tag!)
                          .ToList();
        if (chosen.Count == 0)
        {
            Ui.Error(this, "Nothing selected to import.");
            return;
        }

        // Trimmed once and shared by every imported client; it can be empty if the box was
        // cleared.
        var group = _group.Text.Trim();
        foreach (var f in chosen)
        {
            // Each shortcut becomes its own client with a single PC labelled Main PC; no password
            // is set, because the file name carries none.
            _vault.Store.Clients.Add(new Client
            {
                Name = f.ClientName,
                Group = group,
                Pcs = new List<Pc> { new() { Label = "Main PC", AnyDeskId = f.AnyDeskId, Notes = "Imported from " + f.File } }
            });
        }
        // Saved once, after all the additions, rather than once per client.
        _vault.Save();

        Ui.Info(this, chosen.Count + " client(s) imported.\n\nNext step: open each PC and add its Unattended Access password so one-click connect works without typing.");
        // OK tells the caller that clients were added.
        DialogResult = DialogResult.OK;
        Close();
    }

    private sealed class Found
    {
        public string File = "";
        public string ClientName = "";
        public string AnyDeskId = "";
        public bool AlreadyKnown;
    }
}
