/*
 * Shows a modal dialog that edits one Client object in place. The constructor copies the client's
 * fields into the text boxes and the group combo. The Save handler checks the name, copies trimmed
 * values back and closes with OK. Cancel closes without touching the object, so the caller can use
 * the dialog result to decide whether to keep the changes.
 */
using Welvatro.Models;
namespace Welvatro.Forms;

public class ClientEditForm : Form
{
    readonly Client _client;
    readonly TextBox _name = Ui.Field(140, 20, 300);
    readonly TextBox _shop = Ui.Field(140, 52, 300);
    readonly TextBox _city = Ui.Field(140, 84, 300);
    readonly ComboBox _group = new() { Left = 140, Top = 116, Width = 300 };
    readonly TextBox _phone = Ui.Field(140, 148, 300);
    readonly TextBox _notes = new() { Left = 140, Top = 180, Width = 300, Height = 100, Multiline = true, ScrollBars = ScrollBars.Vertical };

    public ClientEditForm(Client client, IEnumerable<Client> allClients)
    {
        _client = client;
        // A blank name is taken to mean a new client, and that picks the window title.
        Text = string.IsNullOrWhiteSpace(client.Name) ? "Add client" : "Edit client";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false;
        ClientSize = new Size(470, 340);
        BackColor = Color.White;

        // Groups already in use, so "Kandy" is never typed two ways.
        _group.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        _group.AutoCompleteSource = AutoCompleteSource.ListItems;
        // Distinct ignores case, so "kandy" and "Kandy" appear once, under whichever spelling came
        // first. Blank groups are left out.
        foreach (var g in allClients.Select(c => c.Group).Where(g => !string.IsNullOrWhiteSpace(g))
                                     .Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(g => g))
            _group.Items.Add(g);

        _name.Text = client.Name; _shop.Text = client.ShopName; _city.Text = client.City;
        _group.Text = client.Group; _phone.Text = client.Phone; _notes.Text = client.Notes;

        var save = Ui.PrimaryButton("Save", 100); save.Left = 250; save.Top = 292;
        save.Click += OnSave;
        var cancel = new Button { Text = "Cancel", Left = 360, Top = 292, Width = 90, Height = 32, DialogResult = DialogResult.Cancel };

        Controls.AddRange(new Control[] {
            Ui.Caption("Client name *", 20, 20), _name,
            Ui.Caption("Shop name", 20, 52), _shop,
            Ui.Caption("City", 20, 84), _city,
            Ui.Caption("Group / area", 20, 116), _group,
            Ui.Caption("Phone", 20, 148), _phone,
            Ui.Caption("Notes", 20, 180), _notes,
            save, cancel });
        AcceptButton = save; CancelButton = cancel;
        ActiveControl = _name;
    }

    void OnSave(object? sender, EventArgs e)
    {
        // Name is the only required field. Returning before DialogResult is set keeps the dialog
        // open so the user can fix it. Enter also lands here because Save is the AcceptButton.
        if (string.IsNullOrWhiteSpace(_name.Text)) { Ui.Error(this, "Client name is required."); _name.Focus(); return; }
        _client.Name = _name.Text.Trim();
        _client.ShopName = _shop.Text.Trim();
        _client.City = _city.Text.Trim();
        _client.Group = _group.Text.Trim();
        _client.Phone = _phone.Text.Trim();
        _client.Notes = _notes.Text.Trim();
        DialogResult = DialogResult.OK; Close();
    }
}
