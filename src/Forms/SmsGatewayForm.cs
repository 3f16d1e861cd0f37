/*
 * Edits the SMS part of the recovery settings held in the `RecoveryInfo` passed in by the caller.
 * The constructor fills the controls from that object, and `Collect` copies them back into the
 * same object. Save and the test button both call `Collect`. Cancel does not, so after Cancel the
 * caller's object keeps the values it had when the form opened, unless a test was run. The auth
 * header value is only written back when the user has typed in its box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Welvatro.Security;
using Welvatro.Services;

namespace Welvatro.Forms;

public class SmsGatewayForm : Form
{
    private readonly RecoveryInfo _info;

    private readonly TextBox _url = Ui.Field(120, 108, 390);
    private readonly ComboBox _method = new() { Left = 120, Top = 140, Width = 90, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _body = Ui.Field(120, 172, 390);
    private readonly TextBox _headerName = Ui.Field(120, 228, 150);
    private readonly TextBox _headerValue = Ui.Field(300, 228, 210, true);
    private readonly CheckBox _enabled = new() { Text = "Also send the code by SMS", Left = 20, Top = 76, Width = 300 };

    public SmsGatewayForm(RecoveryInfo info)
    {
        _info = info;
        Text = "SMS gateway";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(560, 400);
        BackColor = Color.White;

        var header = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Ui.Brand };
        header.Controls.Add(new Label { Text = "Mobile verification (optional)", ForeColor = Color.White, Font = new Font("Segoe UI", 12, FontStyle.Bold), Left = 18, Top = 15, AutoSize = true });

        _method.Items.AddRange(new object[] { "GET", "POST" });
        // Any stored method other than POST, in any letter case, shows as GET, so the drop-down
        // always has one of its two items selected.
        _method.SelectedItem = info.SmsMethod.Equals("POST", StringComparison.OrdinalIgnoreCase) ? "POST" : "GET";
        _enabled.Checked = info.UseSms;
        _url.Text = info.SmsUrl;
        _body.Text = info.SmsBody;
        _headerName.Text = info.SmsHeaderName;
        // A stored header secret is never shown. A fixed mask stands in for it when one exists.
        _headerValue.Text = info.SmsHeaderValueProtected.Length > 0 ? "............" : "";
        // The tag is set after the text, so setting the mask does not count as an edit.
        _headerValue.Tag = "unchanged";
        // Any keystroke clears the tag, so `Collect` then stores whatever is in the box, including
        // an empty value.
        _headerValue.TextChanged += (_, _) => _headerValue.Tag = null;

        var hint = new Label { Text = "Use {to} for the number and {text} for the message. Example:\nhttps://api.provider.com/send?key=ABC123&to={to}&msg={text}", Left = 120, Top = 200, Width = 400, Height = 30, ForeColor = Color.Gray, Font = new Font("Segoe UI", 7.5f), UseMnemonic = false };
        var bodyHint = new Label { Text = "POST body (leave empty for GET)", Left = 120, Top = 262, Width = 400, Height = 16, ForeColor = Color.Gray, Font = new Font("Segoe UI", 7.5f) };
        var providers = new Label { Text = "Works with Veevotech, BulkSMS.pk, Twilio, or any corporate SMS API.\nEach SMS is charged by the provider - email costs nothing.", Left = 20, Top = 288, Width = 500, Height = 34, ForeColor = Color.FromArgb(70, 70, 70), Font = new Font("Segoe UI", 8f) };

        var test = new Button { Text = "Send test SMS", Left = 20, Top = 336, Width = 140, Height = 32 };
        test.Click += (_, _) =>
        {
            // `Collect` writes the current, unsaved field values into `_info`, so the test uses
            // exactly what is on screen.
            Collect();
            if (_info.Mobile.Length == 0) { Ui.Error(this, "Enter the mobile number on the recovery screen first."); return; }
            // A success message only means `Send` returned without throwing. Any exception's
            // message is shown instead.
            try { SmsSender.Send(_info, _info.Mobile, "Welvatro test message."); Ui.Info(this, "Gateway accepted the message."); }
            catch (Exception ex) { Ui.Error(this, ex.Message); }
        };
        var ok = Ui.PrimaryButton("Save", 100); ok.Left = 330; ok.Top = 336;
        // Save copies the fields into `_info` before closing with OK. The caller is left to
        // persist them.
        ok.Click += (_, _) => { Collect(); DialogResult = DialogResult.OK; Close(); };
        // Cancel closes the dialog through its `DialogResult` alone and never calls `Collect`.
        var cancel = new Button { Text = "Cancel", Left = 440, Top = 336, Width = 100, Height = 32, DialogResult = DialogResult.Cancel };

        Controls.AddRange(new Control[]
        {
            _enabled,
            _url, Ui.Caption("API URL", 20, 108),
            _method, Ui.Caption("Method", 20, 140),
            _body, Ui.Caption("Body", 20, 172), hint, bodyHint,
            _headerName, _headerValue, Ui.Caption("Auth header", 20, 228),
            providers, test, ok, cancel, header,
        });
        AcceptButton = ok;
        CancelButton = cancel;
    }

    private void Collect()
    {
        _info.UseSms = _enabled.Checked;
        _info.SmsUrl = _url.Text.Trim();
        _info.SmsMethod = _method.SelectedItem as string ?? "GET";
        _info.SmsBody = _body.Text.Trim();
        _info.SmsHeaderName = _headerName.Text.Trim();
        // The tag is compared as a string, so a null tag (the box was edited) counts as changed.
        if (_headerValue.Tag as string != "unchanged") _info.SmsHeaderValue = _headerValue.Text;
    }
}
