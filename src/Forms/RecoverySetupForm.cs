using Welvatro.Data;
using Welvatro.Security;
using Welvatro.Services;
namespace Welvatro.Forms;

/// <summary>
/// Sets up password recovery: where the one-time code goes (Gmail, and optionally SMS), and a
/// new recovery key that is emailed to the owner and armed with the open vault's key.
/// </summary>
public class RecoverySetupForm : Form
{
    readonly Vault _vault;
    readonly RecoveryInfo _info = Recovery.Load();

    readonly TextBox _email = Ui.Field(150, 108, 330);
    readonly TextBox _appPassword = Ui.Field(150, 140, 330, password: true);
    readonly TextBox _mobile = Ui.Field(150, 196, 200);

    public RecoverySetupForm(Vault vault)
    {
        _vault = vault;
        Text = "Password recovery";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false;
        ClientSize = new Size(520, 330);
        BackColor = Color.White;

        var head = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Ui.Brand };
        head.Controls.Add(new Label { Text = "Password recovery", ForeColor = Color.White, Font = new Font("Segoe UI", 12, FontStyle.Bold), Left = 18, Top = 15, AutoSize = true });

        var state = new Label
        {
            Text = _info.IsArmed ? $"Recovery is set up (since {_info.UpdatedAt:dd MMM yyyy}). A new key replaces the old one." : "Recovery is not set up yet.",
            Left = 20, Top = 70, Width = 480, Height = 30, ForeColor = _info.IsArmed ? Color.SeaGreen : Color.Firebrick
        };
        _email.Text = _info.Email;
        // A stored app password is never shown; the dots stay until the field is edited.
        _appPassword.Text = _info.AppPasswordProtected.Length > 0 ? "............" : "";
        _appPassword.Tag = "unchanged";
        _appPassword.TextChanged += (_, _) => _appPassword.Tag = null;
        _mobile.Text = _info.Mobile;
        var appHint = new Label { Text = "a Gmail app password (Google account > Security > App passwords)", Left = 150, Top = 166, Width = 350, Height = 16, ForeColor = Color.Gray, Font = new Font("Segoe UI", 7.5f) };

        var sms = new Button { Text = "SMS gateway...", Left = 360, Top = 194, Width = 120, Height = 26 };
        sms.Click += (_, _) =>
        {
            // The test SMS goes to the number typed here.
            _info.Mobile = _mobile.Text.Trim();
            using var form = new SmsGatewayForm(_info);
            // Once recovery is armed, gateway changes are kept at once; before that they are
            // saved with the key.
            if (form.ShowDialog(this) == DialogResult.OK && _info.IsArmed) Recovery.Save(_info);
        };

        var send = Ui.PrimaryButton("Email a new recovery key", 200); send.Left = 170; send.Top = 280;
        send.Click += SendKey;
        var cancel = new Button { Text = "Cancel", Left = 380, Top = 280, Width = 100, Height = 32, DialogResult = DialogResult.Cancel };

        Controls.AddRange(new Control[] {
            state,
            Ui.Caption("Gmail address", 20, 108), _email,
            Ui.Caption("App password", 20, 140), _appPassword, appHint,
            Ui.Caption("Mobile number", 20, 196), _mobile, sms,
            send, cancel, head });
        AcceptButton = send; CancelButton = cancel;
    }

    void SendKey(object? sender, EventArgs e)
    {
        _info.Email = _email.Text.Trim();
        if (_appPassword.Tag as string != "unchanged") _info.AppPassword = _appPassword.Text.Trim();
        _info.Mobile = _mobile.Text.Trim();
        if (!_info.CanEmail) { Ui.Error(this, "Enter your Gmail address and its app password first."); return; }

        var key = Recovery.NewRecoveryKey();
        var vaultKey = _vault.KeyCopy();
        UseWaitCursor = true;
        try
        {
            // The key is armed and saved only once the mail went out, so a key that never
            // arrived can never be the one that counts.
            Mailer.Send(_info, _info.Email, Mailer.KeySubject, Mailer.KeyBody(key));
            Recovery.Arm(_info, vaultKey, key);
            Recovery.Save(_info);
        }
        catch (Exception ex)
        {
            Ui.Error(this, "Recovery was not set up:\n\n" + ex.Message);
            return;
        }
        finally { UseWaitCursor = false; Array.Clear(vaultKey); }

        Ui.Info(this, $"Your recovery key was emailed to {_info.Email}.\n\nKeep that email: with it and a code sent to you, a forgotten master password can be reset.");
        DialogResult = DialogResult.OK; Close();
    }
}
