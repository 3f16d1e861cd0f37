/*
 * Modal dialog that edits one Pc in place: the constructor copies the Pc's label, tool, remote ID,
 * password and notes into the controls, and OnSave checks the label and writes the values back
 * before closing with OK. The caller passes a label for the client and reads DialogResult to learn
 * whether the Pc changed.
 */
using Welvatro.Models;
namespace Welvatro.Forms;

public class PcEditForm : Form
{
    readonly Pc _pc;
    readonly TextBox _label = Ui.Field(140, 52, 300);
    readonly ComboBox _tool = new() { Left = 140, Top = 84, Width = 140, DropDownStyle = ComboBoxStyle.DropDownList };
    readonly TextBox _remoteId = Ui.Field(140, 116, 300);
    readonly TextBox _password = Ui.Field(140, 148, 300, password: true);
    readonly TextBox _notes = new() { Left = 140, Top = 180, Width = 300, Height = 100, Multiline = true, ScrollBars = ScrollBars.Vertical };

    public PcEditForm(Pc pc, string clientDisplay)
    {
        _pc = pc;
        // A PC without a remote ID counts as new, which sets the window title.
        Text = string.IsNullOrWhiteSpace(pc.AnyDeskId) ? "Add PC" : "Edit PC";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false;
        ClientSize = new Size(470, 340);
        BackColor = Color.White;

        var client = new Label { Text = clientDisplay, Left = 140, Top = 20, Width = 300, Height = 22, AutoEllipsis = true, ForeColor = Ui.Brand, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
        // The items follow the RemoteTool values, so the index is the tool.
        _tool.Items.AddRange(new object[] { "AnyDesk", "RustDesk" });
        // pc.Tool must be 0 or 1 here; any other value makes the SelectedIndex setter throw
        // ArgumentOutOfRangeException.
        _tool.SelectedIndex = (int)pc.Tool;

        _label.Text = pc.Label; _remoteId.Text = pc.AnyDeskId; _password.Text = pc.Password; _notes.Text = pc.Notes;

        // Save has no DialogResult of its own, so a click keeps the dialog open until OnSave
        // succeeds; Cancel's DialogResult closes it directly.
        var save = Ui.PrimaryButton("Save", 100); save.Left = 250; save.Top = 292;
        save.Click += OnSave;
        var cancel = new Button { Text = "Cancel", Left = 360, Top = 292, Width = 90, Height = 32, DialogResult = DialogResult.Cancel };

        Controls.AddRange(new Control[] {
            Ui.Caption("Client", 20, 16), client,
            Ui.Caption("PC label *", 20, 52), _label,
            Ui.Caption("Tool", 20, 84), _tool,
            Ui.Caption("Remote ID", 20, 116), _remoteId,
            Ui.Caption("Password", 20, 148), _password,
            Ui.Caption("Notes", 20, 180), _notes,
            save, cancel });
        // Enter runs OnSave and Escape acts as Cancel.
        AcceptButton = save; CancelButton = cancel;
        ActiveControl = _label;
    }

    void OnSave(object? sender, EventArgs e)
    {
        // A blank or whitespace-only label stops here with the dialog still open and the label
        // focused for correction.
        if (string.IsNullOrWhiteSpace(_label.Text)) { Ui.Error(this, "PC label is required."); _label.Focus(); return; }
        _pc.Label = _label.Text.Trim();
        _pc.Tool = (RemoteTool)_tool.SelectedIndex;
        _pc.AnyDeskId = _remoteId.Text.Trim();
        // The date tells how old a saved password is (Pc.PasswordAge).
        if (_password.Text != _pc.Password) { _pc.Password = _password.Text; _pc.PasswordUpdated = DateTime.Now; }
        _pc.Notes = _notes.Text.Trim();
        // The PC passed in is changed only here, so Cancel leaves it as it was.
        DialogResult = DialogResult.OK; Close();
    }
}
