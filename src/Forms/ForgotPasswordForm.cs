/*
 * Runs a two-step reset against the recovery data read into _info when the form is created.
 * SendCode makes a fresh six-digit code, stores it with an expiry and a zeroed attempt counter,
 * and tries email and SMS separately. It enables the reset button only after at least one send
 * succeeds. DoReset then checks, in this order, that a code exists, has not expired and matches,
 * then checks the new password, then the recovery key. Only after that does it unlock the vault
 * and change its password.
 */
using Welvatro.Data;
using Welvatro.Security;
using Welvatro.Services;
namespace Welvatro.Forms;

/// <summary>
/// Reset a lost master password.
/// Step 1 sends a one-time code to the owner's recovery email and/or mobile.
/// Step 2 takes that code, the recovery key and a new master password.
/// The code is required BEFORE the recovery key is tried, and wrong codes are
/// limited, so the key cannot be guessed without the code.
/// </summary>
public class ForgotPasswordForm : Form
{
    readonly Vault _vault;
    /// <summary>
    /// Read once when the form is created. Load returns a fresh RecoveryInfo when the file is
    /// missing or cannot be parsed, so later changes to the file are not seen by this form.
    /// </summary>
    readonly RecoveryInfo _info = Recovery.Load();
    int _attempts;
    const int MaxAttempts = 5;
    const int OtpMinutes = 10;
    /// <summary>
    /// An empty _otp means there is no usable code. It is empty before the first send, after a send
    /// where every channel failed, and after an expired code is rejected.
    /// </summary>
    string _otp = "";
    DateTime _otpExpires = DateTime.MinValue;

    readonly Label _target;
    readonly TextBox _code = Ui.Field(170, 190, 140);
    readonly TextBox _key = Ui.Field(170, 226, 330);
    readonly TextBox _pwd = Ui.Field(170, 276, 330, password: true);
    readonly TextBox _confirm = Ui.Field(170, 308, 330, password: true);
    readonly Button _sendBtn;
    readonly Button _reset;
    readonly Label _status;

    public ForgotPasswordForm(Vault vault)
    {
        _vault = vault;
        Text = "Forgot master password";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false;
        ClientSize = new Size(560, 430);
        BackColor = Color.White;

        var head = new Panel { Dock = DockStyle.Top, Height = 62, BackColor = Ui.Brand };
        head.Controls.Add(new Label { Text = "Reset master password", ForeColor = Color.White, Font = new Font("Segoe UI", 13, FontStyle.Bold), Left = 18, Top = 10, AutoSize = true });
        head.Controls.Add(new Label { Text = "Step 1 - get the code    |    Step 2 - set a new password", ForeColor = Color.FromArgb(200, 214, 230), Left = 20, Top = 38, AutoSize = true });

        var targets = _info.CanEmail ? $"email  {Recovery.MaskEmail(_info.Email)}" : "";
        // When both channels are available, the SMS target is appended after "and". With only SMS,
        // it stands alone. So targets stays empty only if neither channel can be used.
        if (_info.CanSms) targets += (targets.Length > 0 ? $"   and   SMS  {Recovery.MaskMobile(_info.Mobile)}" : $"SMS  {Recovery.MaskMobile(_info.Mobile)}");
        _target = new Label { Text = _info.IsArmed && targets.Length > 0 ? $"A 6-digit code will be sent to:   {targets}" : "Password recovery was never set up on this PC.", Left = 20, Top = 82, Width = 510, Height = 34, ForeColor = _info.IsArmed ? Color.FromArgb(70, 70, 70) : Color.Firebrick };

        _sendBtn = Ui.PrimaryButton("Send code", 140);
        _sendBtn.Left = 20; _sendBtn.Top = 120;
        _sendBtn.Enabled = _info.IsArmed && (_info.CanEmail || _info.CanSms);
        _sendBtn.Click += SendCode;
        _status = new Label { Left = 175, Top = 126, Width = 360, Height = 34, ForeColor = Color.Gray, Font = new Font("Segoe UI", 8) };

        var step2 = new Label { Text = "Step 2", Left = 20, Top = 166, Width = 200, Font = new Font("Segoe UI", 9, FontStyle.Bold), ForeColor = Ui.Brand };
        _code.Font = new Font("Consolas", 12);
        _code.MaxLength = 6;
        _key.Font = new Font("Consolas", 10);
        _key.PlaceholderText = "XXXX-XXXX-XXXX-XXXX-XXXX-XXXX";
        var note = new Label { Text = "from the \"Welvatro recovery key\" email - dashes and case do not matter", Left = 170, Top = 252, Width = 380, Height = 16, ForeColor = Color.Gray, Font = new Font("Segoe UI", 7.5f) };

        _reset = Ui.PrimaryButton("Reset password and unlock", 230);
        _reset.Left = 300; _reset.Top = 356;
        _reset.Enabled = false;   // nothing is accepted until a code has been sent
        _reset.Click += DoReset;
        var cancel = new Button { Text = "Cancel", Left = 190, Top = 356, Width = 100, Height = 32, DialogResult = DialogResult.Cancel };
        var warn = new Label { Text = "The code alone cannot open the vault, and the recovery key alone cannot either.", Left = 20, Top = 398, Width = 520, Height = 20, ForeColor = Color.Gray, Font = new Font("Segoe UI", 7.5f) };

        Controls.AddRange(new Control[] { _target, _sendBtn, _status, step2,
            Wide(Ui.Caption("6-digit code", 20, 190)), _code,
            Wide(Ui.Caption("Recovery key", 20, 226)), _key, note,
            Wide(Ui.Caption("New password", 20, 276)), _pwd,
            Wide(Ui.Caption("Type it again", 20, 308)), _confirm,
            _reset, cancel, warn, head });
        CancelButton = cancel;

        if (!_info.IsArmed)
            _status.Text = "Nothing can be reset without a recovery key.";
    }

    static Label Wide(Label l) { l.Width = 145; return l; }

    void SendCode(object? sender, EventArgs e)
    {
        _otp = Recovery.NewOtp();
        _otpExpires = DateTime.Now.AddMinutes(OtpMinutes);
        // Each new code replaces any earlier one and resets the wrong-code count, so only the
        // latest code is accepted.
        _attempts = 0;

        // Each channel is attempted independently - the code arriving by ONE of the
        // two is enough, and a failure on one must not stop the other.
        var sentTo = new List<string>();
        var failures = new List<string>();
        UseWaitCursor = true;
        // The button is disabled while sending. It is re-enabled in finally whatever happens,
        // relabelled for a resend.
        _sendBtn.Enabled = false;
        try
        {
            if (_info.CanEmail)
            {
                try { Mailer.Send(_info, _info.Email, Mailer.OtpSubject, Mailer.OtpBody(_otp)); sentTo.Add(Recovery.MaskEmail(_info.Email)); }
                catch (Exception ex) { failures.Add(ex.Message); }
            }
            if (_info.CanSms)
            {
                try { SmsSender.Send(_info, _info.Mobile, Mailer.OtpSms(_otp)); sentTo.Add(Recovery.MaskMobile(_info.Mobile)); }
                catch (Exception ex) { failures.Add(ex.Message); }
            }
        }
        finally { UseWaitCursor = false; _sendBtn.Enabled = true; _sendBtn.Text = "Send code again"; }

        if (sentTo.Count == 0)
        {
            // Clearing the code when nothing was sent makes DoReset refuse it, even if the reset
            // button is still enabled from an earlier send.
            _otp = "";
            _status.Text = "The code could not be sent.";
            _status.ForeColor = Color.Firebrick;
            Ui.Error(this, string.Join(Environment.NewLine + Environment.NewLine, failures));
            return;
        }
        _status.Text = $"Code sent to {string.Join(" and ", sentTo)}. It expires at {_otpExpires:HH:mm}.";
        _status.ForeColor = Color.SeaGreen;
        _reset.Enabled = true;
        _code.Focus();
        // A partial failure still counts as sent. The failing channel's message is shown after the
        // status has been updated.
        if (failures.Count > 0)
            Ui.Error(this, "One channel failed:" + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, failures));
    }

    void DoReset(object? sender, EventArgs e)
    {
        // Reached when the button was enabled by an earlier send but the code has since been
        // cleared by expiry or by a resend that failed on every channel.
        if (_otp.Length == 0) { Ui.Error(this, "Send the code first."); return; }

        // The code is checked first, and wrong codes count against the attempt limit,
        // so the recovery key is never tried without a valid code.
        if (DateTime.Now > _otpExpires)
        {
            Ui.Error(this, "That code has expired. Send a new one.");
            // An expired code is discarded and does not count as a wrong attempt.
            _otp = "";
            return;
        }
        if (_code.Text.Trim() != _otp)
        {
            _attempts++;
            // With MaxAttempts 5, the first four misses report 4, 3, 2 and 1 tries left, and the
            // fifth closes the dialog with Cancel.
            if (_attempts >= MaxAttempts)
            {
                Ui.Error(this, "Too many wrong codes. Start again.");
                DialogResult = DialogResult.Cancel; Close(); return;
            }
            Ui.Error(this, $"Wrong code. {MaxAttempts - _attempts} tries left.");
            return;
        }

        var pwd = _pwd.Text;
        // The password checks come after the code check, so a wrong code is counted before
        // anything else on the form is judged.
        if (pwd.Length < 6) { Ui.Error(this, "Please use at least 6 characters for the new master password."); return; }
        if (pwd != _confirm.Text) { Ui.Error(this, "The two passwords do not match."); return; }

        // TryUnwrapVaultKey normalizes the typed key, so dashes, spaces and case do not matter. A
        // null result covers both a wrong key and an unreadable recovery file.
        var key = Recovery.TryUnwrapVaultKey(_info, _key.Text);
        if (key is null)
        {
            Ui.Error(this, "That recovery key does not match this vault.\n\nCopy it from the \"Welvatro recovery key\" email exactly as it appears.");
            return;
        }

        try
        {
            // Returning here still runs the finally block, so the unwrapped key bytes are cleared
            // on every exit from this try.
            if (!_vault.TryUnlockWithKey(key)) { Ui.Error(this, "The recovery key is for a different vault file."); return; }
            // The returned bool decides the message. False produces the text telling the owner
            // that recovery was switched off and must be set up again.
            var kept = _vault.ChangeMasterPassword(pwd);
            Ui.Info(this, kept
                ? "Master password changed. Your client list is open."
                : "Master password changed, but recovery had to be switched off.\nSet it up again from Settings.");
            DialogResult = DialogResult.OK; Close();
        }
        catch (Exception ex)
        {
            // The dialog stays open with no result set, so the owner can retry without resending
            // while the code is still valid.
            Ui.Error(this, "Could not open the vault:\n\n" + ex.Message);
        }
        finally { Array.Clear(key); }
    }
}
