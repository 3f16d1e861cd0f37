/*
 * Main window that lists the vault's clients and their PCs, lets the user edit them and starts
 * remote sessions. The search text filters the clients into a grouped tree, and the selected node
 * fills a details card with notes and recent connection history. Toolbar and keyboard actions
 * change the objects in `_vault.Store`, call `_vault.Save()` and then `RefreshTree()`, which
 * rebuilds the tree and keeps the selection when it can. An application-wide message filter
 * records user input, and a 20-second timer compares that time with the auto-lock setting. Both
 * "Lock" and idle lock close the form with `LockRequested` set, so the code that opened it can
 * tell a lock from an ordinary close.
 */
using System.Drawing;
using System.Windows.Forms;
using Welvatro.Data;
using Welvatro.Models;
using Welvatro.Services;

namespace Welvatro.Forms;

public class MainForm : Form, IMessageFilter
{
    // A PC row inside the tree
    private sealed class PcRef
    {
        public required Client Client { get; init; }
        public required Pc Pc { get; init; }
    }

    private readonly Vault _vault;

    private readonly TextBox _search = new();
    private readonly TreeView _tree = new();
    private readonly Label _title = new();
    private readonly Label _subtitle = new();
    private readonly Label _details = new();
    private readonly TextBox _notes = new();
    private readonly ListView _history = new();
    private readonly StatusStrip _status = new();
    private readonly ToolStripStatusLabel _statusText = new();
    private readonly System.Windows.Forms.Timer _idleTimer = new();

    /// <summary>
    /// Updated by PreFilterMessage for any input in the application and read by CheckIdle.
    /// </summary>
    private DateTime _lastActivity = DateTime.Now;

    /// <summary>True when the window closed because of "Lock now".</summary>
    public bool LockRequested { get; private set; }

    public MainForm(Vault vault)
    {
        _vault = vault;

        Text = "Welvatro - Remote Desktops Manager";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1060, 640);
        MinimumSize = new Size(880, 520);
        BackColor = Color.White;
        // KeyPreview lets the form's KeyDown see Ctrl+F and Ctrl+L even while the tree or another
        // control has focus.
        KeyPreview = true;

        // Order matters for docking: the Fill body is added first, so the toolbar and status strip
        // claim their edges and the body gets the space left over.
        Controls.Add(BuildBody());
        Controls.Add(BuildToolbar());
        Controls.Add(BuildStatus());

        // Idle lock: check every 20 seconds, message filter counts activity
        _idleTimer.Interval = 20000;
        _idleTimer.Tick += CheckIdle;
        _idleTimer.Start();
        // The filter is removed in OnFormClosed; otherwise it would stay registered for the whole
        // application after this form has closed.
        Application.AddMessageFilter(this);

        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.F && e.Control) { _search.Focus(); _search.SelectAll(); }
            if (e.KeyCode == Keys.L && e.Control) LockNow();
        };

        // Builds the first tree. At this point the search box is empty, so every client is shown.
        RefreshTree();
    }

    // ─── Layout ────────────────────────────────────────────────────────────────

    private SplitContainer? _split;

    private ToolStrip BuildToolbar()
    {
        var bar = new ToolStrip
        {
            Dock = DockStyle.Top,
            GripStyle = ToolStripGripStyle.Hidden,
            ImageScalingSize = new Size(16, 16),
            Padding = new Padding(6, 4, 6, 4),
            BackColor = Ui.BrandLight,
            RenderMode = ToolStripRenderMode.System
        };

        var connect = MakeToolButton("Connect", (_, _) => ConnectSelected(), "Launch AnyDesk for the selected PC (Enter)");
        // Bold marks Connect as the main action. Enter and a double-click on a PC node run the
        // same ConnectSelected.
        connect.Font = new Font(bar.Font, FontStyle.Bold);

        bar.Items.AddRange(new ToolStripItem[]
        {
            connect,
            MakeToolButton("Copy ID", (_, _) => CopyField(false)),
            MakeToolButton("Copy password", (_, _) => CopyField(true)),
            new ToolStripSeparator(),
            MakeToolButton("Add client", (_, _) => AddClient()),
            MakeToolButton("Add PC", (_, _) => AddPc()),
            MakeToolButton("Edit", (_, _) => EditSelected(), "Edit the selected client or PC (F2) - use this when a client changes their password"),
            MakeToolButton("Delete", (_, _) => DeleteSelected()),
            new ToolStripSeparator(),
            MakeToolButton("Import shortcuts", (_, _) => ImportShortcuts(), "Import existing AnyDesk desktop shortcuts"),
            MakeToolButton("Backup", (_, _) => Backup()),
            MakeToolButton("Restore", (_, _) => Restore()),
            new ToolStripSeparator(),
            MakeToolButton("Settings", (_, _) => OpenSettings()),
            MakeToolButton("Lock", (_, _) => LockNow(), "Lock the app (Ctrl+L)")
        });

        return bar;
    }

    private Control BuildBody()
    {
        // FixedPanel.Panel1 keeps the tree width fixed when the window is resized, and the details
        // card takes up the change.
        _split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            FixedPanel = FixedPanel.Panel1,
            SplitterWidth = 6
        };

        // Left: search + tree
        var searchPanel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 40,
            Padding = new Padding(8, 8, 8, 4)
        };
        _search.Dock = DockStyle.Fill;
        _search.PlaceholderText = "Search name, shop, city, AnyDesk ID...";
        _search.Font = new Font("Segoe UI", 9.75f);
        // Each keystroke rebuilds the whole tree from the store with the new filter.
        _search.TextChanged += (_, _) => RefreshTree();
        searchPanel.Controls.Add(_search);

        _tree.Dock = DockStyle.Fill;
        _tree.BorderStyle = BorderStyle.None;
        // HideSelection false keeps the selected row highlighted while focus is in the search box
        // or on the toolbar.
        _tree.HideSelection = false;
        _tree.ShowLines = false;
        _tree.ShowRootLines = true;
        _tree.Indent = 18;
        _tree.ItemHeight = 24;
        _tree.ShowNodeToolTips = true;
        _tree.Font = new Font("Segoe UI", 9.75f);
        // Every selection change, including the one RefreshTree makes in code, redraws the details
        // card.
        _tree.AfterSelect += (_, _) => ShowDetails();
        _tree.NodeMouseDoubleClick += (_, _) => ConnectSelected();
        _tree.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { ConnectSelected(); e.Handled = true; }
            if (e.KeyCode == Keys.F2) { EditSelected(); e.Handled = true; }
            // Delete is not marked handled. DeleteSelected asks for confirmation before it removes
            // anything.
            if (e.KeyCode == Keys.Delete) DeleteSelected();
        };

        _split.Panel1.Controls.Add(_tree);
        // The tree is added before the search panel so the Top-docked panel is laid out first and
        // the tree fills what remains below it.
        _split.Panel1.Controls.Add(searchPanel);

        // Right: details card
        var detail = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 7,
            Padding = new Padding(18, 14, 18, 14),
            BackColor = Color.White
        };
        detail.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        detail.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        detail.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The fixed 118-pixel row holds the five lines of the monospaced details text, and the
        // fixed 88-pixel row holds the notes box. The last row takes all leftover height for the
        // history list.
        detail.RowStyles.Add(new RowStyle(SizeType.Absolute, 118));
        detail.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        detail.RowStyles.Add(new RowStyle(SizeType.Absolute, 88));
        detail.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        detail.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        _title.Text = "Nothing selected";
        _title.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
        _title.ForeColor = Ui.Brand;
        _title.AutoSize = false;
        _title.Dock = DockStyle.Fill;
        _title.Height = 30;
        _title.AutoEllipsis = true;
        _title.Margin = new Padding(0, 0, 0, 2);

        _subtitle.AutoSize = false;
        _subtitle.Dock = DockStyle.Fill;
        _subtitle.Height = 20;
        _subtitle.ForeColor = Color.Gray;
        _subtitle.AutoEllipsis = true;
        _subtitle.Margin = new Padding(0, 0, 0, 6);

        _details.AutoSize = false;
        _details.Dock = DockStyle.Fill;
        _details.Font = new Font("Consolas", 9.5f);
        _details.Margin = new Padding(0, 0, 0, 8);

        var notesLabel = new Label
        {
            Text = "Notes", AutoSize = false, Dock = DockStyle.Fill, Height = 20,
            ForeColor = Ui.Brand, Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 3)
        };

        _notes.Dock = DockStyle.Fill;
        _notes.Multiline = true;
        _notes.ScrollBars = ScrollBars.Vertical;
        // Notes are only displayed here. They are changed through the edit dialogs.
        _notes.ReadOnly = true;
        _notes.BackColor = Color.FromArgb(250, 250, 250);
        _notes.Margin = new Padding(0, 0, 0, 10);

        var histLabel = new Label
        {
            Text = "Connection history", AutoSize = false, Dock = DockStyle.Fill, Height = 20,
            ForeColor = Ui.Brand, Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 3)
        };

        _history.Dock = DockStyle.Fill;
        _history.View = View.Details;
        _history.FullRowSelect = true;
        _history.Margin = new Padding(0);
        _history.Columns.Add("When", 160);
        _history.Columns.Add("PC", 150);
        _history.Columns.Add("Client", 260);

        detail.Controls.Add(_title, 0, 0);
        detail.Controls.Add(_subtitle, 0, 1);
        detail.Controls.Add(_details, 0, 2);
        detail.Controls.Add(notesLabel, 0, 3);
        detail.Controls.Add(_notes, 0, 4);
        detail.Controls.Add(histLabel, 0, 5);
        detail.Controls.Add(_history, 0, 6);

        _split.Panel2.Controls.Add(detail);
        return _split;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The splitter is sized in OnShown, once the docked container has its real width; in the
        // constructor that width is not final yet.
        ApplySplitterWidth();
    }

    private void ApplySplitterWidth()
    {
        // Below 700 pixels there is no room for both minimum panel sizes plus the splitter, so the
        // default split is kept.
        if (_split is null || _split.Width < 700) return;
        try
        {
            _split.Panel1MinSize = 200;
            _split.Panel2MinSize = 300;
            // This is the widest tree panel that still leaves Panel2 its 300-pixel minimum. For
            // example, width 1000 gives 1000 - 300 - 6 = 694.
            var maxDistance = _split.Width - _split.Panel2MinSize - _split.SplitterWidth;
            if (maxDistance <= _split.Panel1MinSize) return;

            var narrow = Math.Max(320, (int)(_split.Width * 0.32));
            // The tree gets about a third of the width, never less than 320. At width 1000:
            // max(320, 320) = 320, which is inside [200, 694], so the splitter sits at 320. At
            // width 1060: max(320, 339) = 339.
            _split.SplitterDistance = Math.Clamp(narrow, _split.Panel1MinSize, maxDistance);
        }
        catch { }
    }

    private StatusStrip BuildStatus()
    {
        _status.Items.Add(_statusText);
        // The empty Spring label takes all spare width, which pushes the next label to the right
        // edge of the status strip.
        _status.Items.Add(new ToolStripStatusLabel { Spring = true });
        _status.Items.Add(new ToolStripStatusLabel("Welvatro  |  Example Systems")
        {
            ForeColor = Color.Gray,
            AutoSize = true,
            Margin = new Padding(0, 3, 12, 2)
        });
        return _status;
    }

    // ─── Tree logic ────────────────────────────────────────────────────────────

    private void RefreshTree()
    {
        // Remember which node is selected before the rebuild
        Guid? selectedId = (_tree.SelectedNode?.Tag as PcRef)?.Pc.Id
                         ?? (_tree.SelectedNode?.Tag as Client)?.Id;

        // BeginUpdate/EndUpdate stop the tree from repainting while it is cleared and refilled.
        _tree.BeginUpdate();
        _tree.Nodes.Clear();

        var query = _search.Text;
        // Clients whose Matches returns false are left out completely, together with all their
        // PCs.
        var visible = _vault.Store.Clients
            .Where(c => c.Matches(query))
            .OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        TreeNode? toSelect = null;

        foreach (var group in visible
                     .GroupBy(c => c.GroupOrDefault)
                     .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase))
        {
            // The count is the number of visible clients in the group, not the total. For example,
            // three matching clients in a group "Retail" give "Retail  (3)".
            var groupNode = new TreeNode($"{group.Key}  ({group.Count()})")
            {
                NodeFont = new Font("Segoe UI", 9.75f, FontStyle.Bold),
                ForeColor = Ui.Brand
            };

            foreach (var client in group)
            {
                var clientNode = new TreeNode(client.Display) { Tag = client };
                foreach (var pc in client.Pcs)
                {
                    var pcNode = new TreeNode(pc.Display) { Tag = new PcRef { Client = client, Pc = pc } };
                    clientNode.Nodes.Add(pcNode);
                    // PC and client ids are matched against the same remembered id, so whichever
                    // node held it before the rebuild is found again.
                    if (pc.Id == selectedId) toSelect = pcNode;
                }
                if (client.Id == selectedId) toSelect = clientNode;
                groupNode.Nodes.Add(clientNode);
            }
            _tree.Nodes.Add(groupNode);
        }

        _tree.ExpandAll();
        _tree.EndUpdate();

        // Set after EndUpdate. Assigning SelectedNode raises AfterSelect, which refreshes the
        // details card. Null clears a selection that is not in the rebuilt tree.
        _tree.SelectedNode = toSelect;

        // The totals cover the whole store. When a search is active, the number of matching
        // clients is appended.
        var total = _vault.Store.Clients.Sum(c => c.Pcs.Count);
        _statusText.Text = $"{_vault.Store.Clients.Count} clients, {total} PCs"
                         + (string.IsNullOrWhiteSpace(query) ? "" : $"  (showing {visible.Count} matches)");

        // Called directly as well, so the card also refreshes when assigning SelectedNode raises
        // no AfterSelect.
        ShowDetails();
    }

    /// <summary>The selected client - either the node itself or the parent of a PC node.</summary>
    private Client? SelectedClient() => _tree.SelectedNode?.Tag switch
    {
        Client c => c,
        PcRef p => p.Client,
        _ => null
    };

    private PcRef? SelectedPcRef() => _tree.SelectedNode?.Tag as PcRef;

    /// <summary>
    /// A selected PC shows that PC's details and its own history. A selected client shows a summary
    /// and the history of all its PCs. Anything else clears the card.
    /// </summary>
    private void ShowDetails()
    {
        var client = SelectedClient();
        var pcRef = SelectedPcRef();

        if (client is null)
        {
            _title.Text = "Nothing selected";
            _subtitle.Text = "";
            _details.Text = "";
            _notes.Text = "";
            _history.Items.Clear();
            return;
        }

        if (pcRef is not null)
        {
            var pc = pcRef.Pc;
            _title.Text = pc.Label;
            _subtitle.Text = client.Display;
            _details.Text =
                $"Tool       : {pc.ToolName}\r\n" +
                $"Remote ID  : {(string.IsNullOrWhiteSpace(pc.AnyDeskId) ? "(not set)" : pc.AnyDeskId)}\r\n" +
                $"Password   : {pc.PasswordAge}\r\n" +
                $"Last used  : {pc.LastConnected?.ToString("dd MMM yyyy, hh:mm tt") ?? "never"}\r\n" +
                $"Client     : {client.City}{(string.IsNullOrWhiteSpace(client.Phone) ? "" : "  |  " + client.Phone)}";
            // When the PC has no notes of its own, the client's notes are shown instead.
            _notes.Text = string.IsNullOrWhiteSpace(pc.Notes) ? client.Notes : pc.Notes;
        }
        else
        {
            _title.Text = client.Display;
            _subtitle.Text = $"{client.GroupOrDefault}" + (string.IsNullOrWhiteSpace(client.City) ? "" : $"  |  {client.City}");
            _details.Text =
                $"PCs saved  : {client.Pcs.Count}\r\n" +
                $"Phone      : {client.Phone}\r\n" +
                $"City       : {client.City}\r\n" +
                $"Group      : {client.GroupOrDefault}";
            _notes.Text = client.Notes;
        }

        // For a client with three PCs the set holds three ids, and its history rows mix entries
        // from all three.
        var ids = pcRef is null
            ? client.Pcs.Select(p => p.Id).ToHashSet()
            : new HashSet<Guid> { pcRef.Pc.Id };

        _history.BeginUpdate();
        _history.Items.Clear();
        // Only the 50 newest log entries are shown, newest first.
        foreach (var log in _vault.Store.Logs.Where(l => ids.Contains(l.PcId))
                                             .OrderByDescending(l => l.At).Take(50))
        {
            _history.Items.Add(new ListViewItem(new[]
            {
                log.At.ToString("dd MMM yyyy, hh:mm tt"), log.PcLabel, log.ClientName
            }));
        }
        _history.EndUpdate();
    }

    // ─── Actions ───────────────────────────────────────────────────────────────

    private void ConnectSelected()
    {
        var pcRef = SelectedPcRef();
        if (pcRef is null)
        {
            Ui.Error(this, "Select a PC under a client first.");
            return;
        }

        var tool = pcRef.Pc.Tool;
        // When no executable is found, the user sees the launcher's message and no connection is
        // attempted or logged.
        var path = RemoteLauncher.Find(tool, _vault.Store.Settings);
        if (path is null) { Ui.Error(this, RemoteLauncher.MissingMessage(tool)); return; }

        try
        {
            RemoteLauncher.Connect(tool, path, pcRef.Pc.AnyDeskId, pcRef.Pc.Password);
            // The connection is logged only after Connect returns without throwing. The
            // ShowDetails call below then puts the new entry in the history list.
            _vault.LogConnection(pcRef.Client, pcRef.Pc);
            _statusText.Text = $"Connecting to {pcRef.Client.Name} - {pcRef.Pc.Label}...";
            ShowDetails();
        }
        catch (Exception ex)
        {
            Ui.Error(this, "Could not connect:\n\n" + ex.Message);
        }
    }

    private void CopyField(bool password)
    {
        var pcRef = SelectedPcRef();
        if (pcRef is null) { Ui.Error(this, "Select a PC first."); return; }

        var value = password ? pcRef.Pc.Password : pcRef.Pc.AnyDeskId;
        // Clipboard.SetText rejects null and empty strings, so an empty field is reported instead
        // of copied.
        if (string.IsNullOrEmpty(value)) { Ui.Error(this, "Nothing saved in that field."); return; }

        Clipboard.SetText(value);
        _statusText.Text = (password ? "Password" : "AnyDesk ID") + " copied to clipboard.";
    }

    private void AddClient()
    {
        // The new client is only added to the store after the dialog returns OK, so cancelling
        // leaves the store unchanged.
        var client = new Client();
        using var form = new ClientEditForm(client, _vault.Store.Clients);
        if (form.ShowDialog(this) != DialogResult.OK) return;

        _vault.Store.Clients.Add(client);
        _vault.Save();
        RefreshTree();
    }

    private void AddPc()
    {
        // This works with a client node or a PC node selected; with a PC selected, the new PC goes
        // to that PC's owner.
        var client = SelectedClient();
        if (client is null) { Ui.Error(this, "Select a client first."); return; }

        var pc = new Pc();
        using var form = new PcEditForm(pc, client.Display);
        if (form.ShowDialog(this) != DialogResult.OK) return;

        client.Pcs.Add(pc);
        _vault.Save();
        RefreshTree();
    }

    private void EditSelected()
    {
        // The PC branch is checked first, because a selected PC also yields a client from
        // SelectedClient. The dialogs edit the existing objects in place, and the store is saved
        // only on OK.
        var pcRef = SelectedPcRef();
        if (pcRef is not null)
        {
            using var form = new PcEditForm(pcRef.Pc, pcRef.Client.Display);
            if (form.ShowDialog(this) != DialogResult.OK) return;
            _vault.Save();
            RefreshTree();
            return;
        }

        var client = SelectedClient();
        if (client is null) { Ui.Error(this, "Select a client or a PC first."); return; }

        using var clientForm = new ClientEditForm(client, _vault.Store.Clients);
        if (clientForm.ShowDialog(this) != DialogResult.OK) return;
        _vault.Save();
        RefreshTree();
    }

    private void DeleteSelected()
    {
        var pcRef = SelectedPcRef();
        if (pcRef is not null)
        {
            if (!Ui.Confirm(this, $"Delete the PC \"{pcRef.Pc.Label}\" of {pcRef.Client.Display}?")) return;
            pcRef.Client.Pcs.Remove(pcRef.Pc);
            _vault.Save();
            RefreshTree();
            return;
        }

        var client = SelectedClient();
        // With a group node or nothing selected, the method returns without any message.
        if (client is null) return;
        if (!Ui.Confirm(this, $"Delete client \"{client.Display}\" and all {client.Pcs.Count} saved PC(s)?")) return;

        _vault.Store.Clients.Remove(client);
        _vault.Save();
        RefreshTree();
    }

    private void ImportShortcuts()
    {
        using var form = new ImportShortcutsForm(_vault);
        // The import dialog works on the vault directly. The tree is only rebuilt when the dialog
        // returns OK.
        if (form.ShowDialog(this) == DialogResult.OK)
            RefreshTree();
    }

    private void Backup()
    {
        using var sfd = new SaveFileDialog
        {
            Title = "Save encrypted backup",
            Filter = "Welvatro backup (*.dscbak)|*.dscbak",
            FileName = $"welvatro-backup-{DateTime.Now:yyyy-MM-dd}.dscbak"
        };
        if (sfd.ShowDialog(this) != DialogResult.OK) return;

        var password = Ui.Prompt(this, "Backup password",
            "Password for this backup file (you will need it to restore):", secret: true);
        // An empty result, such as a cancelled prompt, ends the backup silently. A non-empty
        // password shorter than 6 characters is rejected with a message.
        if (string.IsNullOrEmpty(password)) return;
        if (password.Length < 6) { Ui.Error(this, "Use at least 6 characters."); return; }

        try
        {
            _vault.ExportBackup(sfd.FileName, password);
            Ui.Info(this, $"Backup saved:\n\n{sfd.FileName}\n\nThe file is encrypted. Keep it on a USB or another PC.");
        }
        catch (Exception ex)
        {
            Ui.Error(this, "Backup failed:\n\n" + ex.Message);
        }
    }

    private void Restore()
    {
        using var ofd = new OpenFileDialog
        {
            Title = "Restore from backup",
            Filter = "Welvatro backup (*.dscbak)|*.dscbak|All files (*.*)|*.*"
        };
        if (ofd.ShowDialog(this) != DialogResult.OK) return;

        var password = Ui.Prompt(this, "Backup password", "Password of this backup file:", secret: true);
        if (string.IsNullOrEmpty(password)) return;

        // Yes replaces the current data and No merges into it. Cancel or closing the box gives
        // null and stops the restore.
        bool? replace = MessageBox.Show(this,
            "Replace everything currently in Welvatro with the backup?\n\nYes  = replace all\nNo   = merge the backup into the current list",
            "Welvatro", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question) switch
        {
            DialogResult.Yes => true,
            DialogResult.No => false,
            _ => null
        };
        if (replace is null) return;

        try
        {
            var count = _vault.ImportBackup(ofd.FileName, password, replace.Value);
            // ImportBackup reports a wrong password with a negative count rather than an
            // exception. The tree is refreshed only after a successful import.
            if (count < 0) { Ui.Error(this, "Wrong backup password."); return; }
            RefreshTree();
            Ui.Info(this, $"{count} client(s) restored.");
        }
        catch (OperationCanceledException) { /* cancelled */ }
        catch (Exception ex)
        {
            Ui.Error(this, "Restore failed:\n\n" + ex.Message);
        }
    }

    private void OpenSettings()
    {
        using var form = new SettingsForm(_vault);
        // The vault is saved only when the settings dialog returns OK.
        if (form.ShowDialog(this) == DialogResult.OK)
            _vault.Save();
    }

    private void LockNow()
    {
        // The flag is set before Close so that it is already true when the closed events run and
        // when the caller checks it.
        LockRequested = true;
        Close();
    }

    // ─── Auto-lock on idle ─────────────────────────────────────────────────────

    public bool PreFilterMessage(ref Message m)
    {
        // Only these input messages count as activity. Returning false lets every message continue
        // to its control as normal.
        if (m.Msg is 0x100 or 0x200 or 0x201 or 0x204 or 0x20A) // key, mouse, mouse-wheel
            _lastActivity = DateTime.Now;
        return false;
    }

    private void CheckIdle(object? sender, EventArgs e)
    {
        var minutes = _vault.Store.Settings.AutoLockMinutes;
        // Zero or a negative value turns auto-lock off. Because the timer ticks every 20 seconds,
        // a 5-minute setting locks between 5:00 and 5:20 after the last input.
        if (minutes <= 0) return;
        if ((DateTime.Now - _lastActivity).TotalMinutes >= minutes)
        {
            // The timer is stopped so that later ticks cannot start the lock again while dialogs
            // are closing.
            _idleTimer.Stop();
            // The window cannot close under a modal dialog, so open dialogs are cancelled first
            // (nothing from them is saved) and the lock follows once the last of them has gone.
            var dialogs = Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList();
            foreach (var dialog in dialogs)
            {
                // Setting DialogResult ends each modal loop. Each handler runs LockNow only when
                // none of the listed dialogs is still modal, and BeginInvoke delays the close
                // until the dialog's teardown has finished.
                dialog.HandleDestroyed += (_, _) => { if (!dialogs.Any(d => d.Modal)) BeginInvoke(new Action(LockNow)); };
                dialog.DialogResult = DialogResult.Cancel;
            }
            // With no modal dialog open, the form locks at once.
            if (dialogs.Count == 0) LockNow();
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _idleTimer.Stop();
        // Removing the filter stops a closed form from still receiving every application message.
        Application.RemoveMessageFilter(this);
        base.OnFormClosed(e);
    }

    // ─── Toolbar helper ────────────────────────────────────────────────────────

    internal static ToolStripButton MakeToolButton(string text, EventHandler handler, string? tip = null)
    {
        var button = new ToolStripButton(text) { DisplayStyle = ToolStripItemDisplayStyle.Text };
        // Without a tip, the tooltip repeats the button text.
        button.ToolTipText = tip ?? text;
        button.Padding = new Padding(6, 2, 6, 2);
        button.Click += handler;
        return button;
    }
}
