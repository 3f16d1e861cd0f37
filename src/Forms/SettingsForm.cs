/*
 * Modal dialog for the settings held in the open vault: the AnyDesk and RustDesk paths and the
 * idle minutes before auto-lock. The constructor loads the current values into the controls, each
 * Browse button fills its path field from a file dialog, and OnOk writes the fields back, so
 * Cancel writes nothing. The recovery button opens RecoverySetupForm on the same vault, apart from
 * OK and Cancel.
 */
using Welvatro.Data;
namespace Welvatro.Forms;

public class SettingsForm : Form
{
    readonly Vault _vault;
    readonly TextBox _anyDesk = Ui.Field(140, 20, 260);
    readonly TextBox _rustDesk = Ui.Field(140, 52, 260);
    readonly NumericUpDown _autoLock = new() { Left = 140, Top = 84, Width = 70, Minimum = 0, Maximum = 240 };

    public SettingsForm(Vault vault)
    {
        _vault = vault;
        Text = "Settings";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false;
        ClientSize = new Size(500, 220);
        BackColor = Color.White;

        var settings = vault.Store.Settings;
        _anyDesk.Text = settings.AnyDeskPath;
        _rustDesk.Text = settings.RustDeskPath;
        // NumericUpDown throws when Value falls outside Minimum..Maximum, so a stored 300 shows as
        // 240 and a negative value as 0.
        _autoLock.Value = Math.Clamp(settings.AutoLockMinutes, 0, 240);
        var lockHint = new Label { Text = "minutes idle before locking (0 = never)", Left = 218, Top = 88, Width = 260, ForeColor = Color.Gray };
        var pathHint = new Label { Text = "Leave a path empty to look in the usual install folder.", Left = 140, Top = 116, Width = 340, ForeColor = Color.Gray, Font = new Font("Segoe UI", 7.5f) };

        var recovery = new Button { Text = "Password recovery...", Left = 20, Top = 172, Width = 160, Height = 32 };
        recovery.Click += (_, _) => { using var form = new RecoverySetupForm(_vault); form.ShowDialog(this); };
        var ok = Ui.PrimaryButton("OK", 90); ok.Left = 290; ok.Top = 172;
        ok.Click += OnOk;
        var cancel = new Button { Text = "Cancel", Left = 390, Top = 172, Width = 90, Height = 32, DialogResult = DialogResult.Cancel };

        Controls.AddRange(new Control[] {
            Ui.Caption("AnyDesk path", 20, 20), _anyDesk, Browse(_anyDesk, 20),
            Ui.Caption("RustDesk path", 20, 52), _rustDesk, Browse(_rustDesk, 52),
            Ui.Caption("Auto-lock", 20, 84), _autoLock, lockHint, pathHint,
            recovery, ok, cancel });
        AcceptButton = ok; CancelButton = cancel;
    }

    /// <summary>
    /// Makes a Browse button lined up with the field at the given top; picking a file replaces that
    /// field's text, and cancelling the file dialog leaves it as it was.
    /// </summary>
    Button Browse(TextBox target, int top)
    {
        var button = new Button { Text = "Browse...", Left = 406, Top = top - 1, Width = 74, Height = 25 };
        button.Click += (_, _) =>
        {
            // Starting from the current text preselects the program already configured.
            using var dialog = new OpenFileDialog { Title = "Choose the program", Filter = "Programs (*.exe)|*.exe|All files (*.*)|*.*", FileName = target.Text };
            if (dialog.ShowDialog(this) == DialogResult.OK) target.Text = dialog.FileName;
        };
        return button;
    }

    void OnOk(object? sender, EventArgs e)
    {
        // Written into the open vault only here; MainForm saves it on OK.
        var settings = _vault.Store.Settings;
        // Paths are trimmed; an empty one makes RemoteLauncher.Find fall back to the install
        // folders.
        settings.AnyDeskPath = _anyDesk.Text.Trim();
        settings.RustDeskPath = _rustDesk.Text.Trim();
        settings.AutoLockMinutes = (int)_autoLock.Value;
        DialogResult = DialogResult.OK; Close();
    }
}
