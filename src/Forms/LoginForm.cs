/*
 * Shows one dialog that either creates the vault or unlocks it; the constructor picks the mode
 * once, by whether a vault already exists. In create mode the password needs at least 6 characters
 * and must be typed twice, the vault is created, and recovery setup is then offered. In unlock
 * mode the password goes to TryUnlock, and a false result keeps the dialog open. The forgot link
 * appears only in unlock mode and opens ForgotPasswordForm once recovery is known to be armed.
 * Every successful path ends with DialogResult OK, which is how the caller learns it may go on.
 */
using Welvatro.Data;
using Welvatro.Security;

namespace Welvatro.Forms;

/// <summary>
/// The single front door. The master password turns the whole client list
/// into ciphertext - this is what protects AnyDesk IDs and passwords at rest.
/// </summary>
public class LoginForm : Form
{
    private readonly Vault _vault;
    private readonly bool _isFirstRun;

    private readonly TextBox _password;
    private readonly TextBox _confirm;
    private readonly Label _confirmLabel;
    private readonly Label _hint;
    private readonly Button _go;
    private readonly LinkLabel _forgot;

    public LoginForm(Vault vault)
    {
        _vault = vault;
        // Fixed for the dialog's lifetime; it sets the window height and the button text, and
        // shows or hides the confirm field and the forgot link.
        _isFirstRun = !vault.Exists;

        Text = "Welvatro";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        // The first-run window is taller to make room for the confirm row.
        ClientSize = new Size(520, _isFirstRun ? 330 : 300);
        BackColor = Color.White;

        // Header band
        var band = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = Ui.Brand };
        band.Controls.Add(new Label
        {
            Text = "WELVATRO", ForeColor = Color.White, Font = new Font("Segoe UI", 20, FontStyle.Bold),
            Left = 20, Top = 12, AutoSize = true
        });
        band.Controls.Add(new Label
        {
            Text = "Remote Desktops Manager for IT experts  |  Example Systems Springfield",
            ForeColor = Color.FromArgb(0xC8, 0xD6, 0xE6), Left = 22, Top = 54, AutoSize = true
        });

        _hint = new Label
        {
            Text = _isFirstRun
                ? "Welcome. Set a master password - it encrypts every client\nAnyDesk ID and password on this PC. Right after that you can\nregister your Gmail, so a forgotten password can be reset."
                : "Enter your master password to unlock your client list.",
            Left = 20, Top = 100, Width = 480, Height = 56, ForeColor = Color.FromArgb(70, 70, 70)
        };

        var caption = Ui.Caption(_isFirstRun ? "New password" : "Master password", 20, 164);
        caption.Width = 130;
        _password = Ui.Field(155, 164, 330, true);

        _confirmLabel = Ui.Caption("Confirm password", 20, 196);
        _confirmLabel.Width = 130;
        _confirm = Ui.Field(155, 196, 330, true);
        // The chained assignment shows or hides the label and its field together.
        _confirmLabel.Visible = _confirm.Visible = _isFirstRun;

        _go = Ui.PrimaryButton(_isFirstRun ? "Create vault" : "Unlock", 130);
        // Without the confirm row, the button moves up into the freed space.
        _go.Left = 355; _go.Top = _isFirstRun ? 240 : 208;
        _go.Click += OnGo;

        _forgot = new LinkLabel
        {
            Text = "Forgot master password?",
            Left = 20, Top = _isFirstRun ? 248 : 216,
            AutoSize = true, LinkColor = Ui.Brand, Visible = !_isFirstRun
        };
        _forgot.Click += OnForgot;

        var note = new Label
        {
            Text = "Vault: %AppData%\\Welvatro",
            Left = 20, Top = _isFirstRun ? 286 : 256, Width = 320, Height = 30, ForeColor = Color.Gray,
            Font = new Font("Segoe UI", 7.5f)
        };

        Controls.AddRange(new Control[] { _hint, caption, _password, _confirmLabel, _confirm, _go, _forgot, note, band });
        // Enter presses the primary button, so typing the password and pressing Enter runs OnGo.
        AcceptButton = _go;
        ActiveControl = _password;
    }

    /// <summary>
    /// Recovery is done BEFORE unlocking, deliberately: the vault is encrypted
    /// with this password, so it must not be typed until it has been reset.
    /// </summary>
    private void OnForgot(object? sender, EventArgs e)
    {
        // Checked before the reset dialog opens, so a PC without recovery gets an explanation
        // instead of a form it cannot finish.
        if (!Recovery.Load().IsArmed)
        {
            Ui.Error(this, "Password recovery was never set up on this PC, so the master password\ncannot be reset - the vault is encrypted with it.\n\nOnce you are in, set it up from Settings > Password recovery so this\ncannot happen again.");
            return;
        }

        using var form = new ForgotPasswordForm(_vault);
        // Cancelling leaves the login dialog open for another try.
        if (form.ShowDialog(this) != DialogResult.OK) return;

        // Continue straight in with the new master password.
        DialogResult = DialogResult.OK;
        Close();
    }

    private void OnGo(object? sender, EventArgs e)
    {
        var pw = _password.Text;

        if (_isFirstRun)
        {
            // Only enforced when creating; in unlock mode any length is passed to TryUnlock to
            // judge.
            if (pw.Length < 6)
            {
                Ui.Error(this, "Please use at least 6 characters for the master password.");
                return;
            }
            if (pw != _confirm.Text)
            {
                Ui.Error(this, "The two passwords do not match.");
                return;
            }
            try
            {
                // If Create throws, the return below skips everything after it, so recovery is
                // never offered for a vault that was not made.
                _vault.Create(pw);
            }
            catch (Exception ex)
            {
                Ui.Error(this, "Could not create the vault:\n\n" + ex.Message);
                return;
            }

            // Runs after the vault exists, because RecoverySetupForm is given the vault; whether
            // the user declines or setup fails, the login still completes below.
            OfferRecoverySetup();
            DialogResult = DialogResult.OK;
            Close();
            return;
        }

        bool unlocked;
        try
        {
            // An exception means the vault could not be opened at all, which is kept apart from a
            // plain wrong password, signalled by a false return.
            unlocked = _vault.TryUnlock(pw);
        }
        catch (Exception ex)
        {
            Ui.Error(this, "Could not open the vault:\n\n" + ex.Message);
            return;
        }

        if (!unlocked)
        {
            Ui.Error(this, "Wrong master password.");
            // Selecting the text lets the user retype without clearing it first.
            _password.SelectAll();
            _password.Focus();
            return;
        }

        DialogResult = DialogResult.OK;
        Close();
    }

    private void OfferRecoverySetup()
    {
        // Declining returns quietly, and the caller still finishes the login.
        if (!Ui.Confirm(this, "Set up password recovery now?\n\nWelvatro will email you a one-time recovery key. With that key and a\n6-digit code sent to your Gmail you can reset a forgotten master\npassword.\n\nWithout it, a forgotten password means the client list is lost."))
            return;
        try
        {
            using var form = new RecoverySetupForm(_vault);
            // The setup dialog's result is not checked.
            form.ShowDialog(this);
        }
        catch (Exception ex)
        {
            // Errors while opening or running the form are reported but not rethrown, so they
            // cannot stop a vault that was just created from being used.
            Ui.Error(this, "Recovery setup could not be opened:\n\n" + ex.Message);
        }
    }
}
