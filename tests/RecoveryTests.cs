/*
 * Tests for master-password recovery: setup from the create flow, a failed setup, the SMS gateway
 * dialog, SmsSender, the forgot-password flow, and how the recovery key behaves across password
 * changes. Mail goes to a netDumbster SMTP server started per test, and SMS requests go to a local
 * Gateway that records each request and can be told which status to answer. Armed prepares the
 * state a finished setup leaves: a random recovery key, the vault key wrapped with it, and the
 * recovery file saved.
 */
using System.Text.RegularExpressions;
using netDumbster.smtp;
using Welvatro.Data;
using Welvatro.Forms;
using Welvatro.Security;
using static Welvatro.Tests.Dialogs;
using static Welvatro.Tests.StartTests;

namespace Welvatro.Tests;

/// <summary>
/// Password recovery, with a fake SMTP server on the port that tests/App.config names and a
/// stand-in SMS gateway, both on this machine.
/// </summary>
public class RecoveryTests
{
    /// <summary>
    /// Six dash-separated groups of four, drawn from capital letters and the digits 2 to 9.
    /// </summary>
    const string KeyPattern = "[A-Z2-9]{4}(-[A-Z2-9]{4}){5}";

    /// <summary>
    /// Plain-text body of the received mail.
    /// </summary>
    static string Body(SmtpMessage mail) => mail.MessageParts[0].BodyData;

    /// <summary>An existing vault with recovery armed, as setup leaves it.</summary>
    static (Vault Vault, RecoveryInfo Info, string Key) Armed(Action<RecoveryInfo>? more = null)
    {
        var vault = Sandbox.ExistingVault("secret1");
        Assert.True(vault.TryUnlock("secret1"));
        var info = new RecoveryInfo { Email = "owner@example.com", AppPassword = "app-pass" };
        // more lets a test add the mobile and SMS settings before arming.
        more?.Invoke(info);
        var key = Recovery.NewRecoveryKey();
        // KeyCopy gives the open vault's key, which Arm wraps under the recovery key.
        Recovery.Arm(info, vault.KeyCopy(), key);
        Recovery.Save(info);
        return (vault, info, key);
    }

    [Fact]
    public void Setup_AfterCreatingTheVault_EmailsTheKeyThatUnwrapsTheVaultKey()
    {
        using var smtp = SimpleSmtpServer.Start(2526);
        var vault = Sandbox.FreshStart();
        // Handlers in order: create the vault, answer Yes to the recovery prompt, fill in the
        // setup form, confirm two messages, then close the main window.
        using (var dialogs = new Dialogs(
            login => Login(login, "secret1", "secret1"),
            Answer(DialogResult.Yes),
            setup =>
            {
                // Clicked before the account is entered, which must be refused; Messages[0] is the
                // recovery prompt, so the refusal sits at index 1.
                ClickButton(setup, "Email a new recovery key");
                Set(setup, "_email", "owner@example.com");
                Set(setup, "_appPassword", "app-pass");
                Set(setup, "_mobile", "0771234567");
                ClickButton(setup, "Email a new recovery key");
            },
            Answer(DialogResult.OK), Answer(DialogResult.OK),
            main => main.Close()))
        {
            Program.Run(vault);
            Assert.Equal("Enter your Gmail address and its app password first.", dialogs.Messages[1]);
        }

        var mail = smtp.ReceivedEmail.Single();
        Assert.Equal(("Welvatro recovery key", "owner@example.com"), (mail.Subject, mail.ToAddresses.Single().ToString()));
        var key = Regex.Match(Body(mail), KeyPattern).Value;
        var info = Recovery.Load();
        // The mailed key must unwrap exactly the vault key.
        Assert.Equal(vault.KeyCopy(), Recovery.TryUnwrapVaultKey(info, key));
        Assert.Equal(("app-pass", "0771234567"), (info.AppPassword, info.Mobile));
        // The app password reads back intact but is not kept as plain text in the file.
        Assert.DoesNotContain("app-pass", File.ReadAllText(Recovery.FilePath));
    }

    [Fact]
    public void Setup_WhenTheMailFails_ArmsNothing()
    {
        // No SMTP server is started here, so the send fails.
        var vault = Sandbox.ExistingVault("secret1");
        Assert.True(vault.TryUnlock("secret1"));
        using (var dialogs = new Dialogs(
            setup =>
            {
                Set(setup, "_email", "owner@example.com");
                Set(setup, "_appPassword", "app-pass");
                ClickButton(setup, "Email a new recovery key");
                ClickButton(setup, "Cancel");
            },
            Answer(DialogResult.OK)))
        {
            new RecoverySetupForm(vault).ShowDialog();
            // The form's own prefix is followed by Mailer's wrapped error.
            Assert.StartsWith("Recovery was not set up:\n\nThe email to owner@example.com could not be sent", dialogs.Messages.Single());
        }
        // A failed mail leaves no recovery file behind.
        Assert.False(Recovery.Exists);
    }

    [Fact]
    public void SmsGateway_RefusesAMissingNumberThenSendsTheTestAndKeepsTheSettings()
    {
        using var gateway = new Gateway();
        var info = new RecoveryInfo();
        using (var dialogs = new Dialogs(
            sms =>
            {
                Field<CheckBox>(sms, "_enabled").Checked = true;
                // {to} and {text} in the URL are replaced with URL-encoded values.
                Set(sms, "_url", Gateway.Url + "send?to={to}&msg={text}");
                // There is no mobile number yet, so the test send is refused.
                ClickButton(sms, "Send test SMS");
                // The form works on the RecoveryInfo it was given, so the number set here is seen
                // by the next click.
                info.Mobile = "0771234567";
                ClickButton(sms, "Send test SMS");
                ClickButton(sms, "Save");
            },
            Answer(DialogResult.OK), Answer(DialogResult.OK)))
        {
            new SmsGatewayForm(info).ShowDialog();
            Assert.Equal(new[] { "Enter the mobile number on the recovery screen first.", "Gateway accepted the message." }, dialogs.Messages);
        }
        Assert.Equal("GET /send?to=0771234567&msg=Welvatro%20test%20message.  ", gateway.Requests.Single());
        Assert.True(info.CanSms);
    }

    [Fact]
    public void SmsSender_PostsTheBodyWithTheHeaderAndReportsGatewayErrors()
    {
        using var gateway = new Gateway();
        var info = new RecoveryInfo
        {
            SmsUrl = Gateway.Url + "post", SmsMethod = "POST", SmsBody = "to={to}&text={text}",
            SmsHeaderName = "X-Key", SmsHeaderValue = "abc123",
        };
        Services.SmsSender.Send(info, "+94 77", "code 1&2");
        // Body values are percent-encoded: +94 77 becomes %2B94%2077 and code 1&2 becomes
        // code%201%262, while the header value is sent as given.
        Assert.Equal("POST /post abc123 to=%2B94%2077&text=code%201%262", gateway.Requests.Single());
        // The stored header value is kept protected, not as typed.
        Assert.DoesNotContain("abc123", info.SmsHeaderValueProtected);

        // A 500 answer and a URL with nothing listening each surface as InvalidOperationException.
        gateway.Status = 500;
        var refused = Assert.Throws<InvalidOperationException>(() => Services.SmsSender.Send(info, "1", "x"));
        Assert.Contains("500", refused.Message);
        info.SmsUrl = "http://127.0.0.1:9/";
        Assert.StartsWith("The SMS gateway did not take the message", Assert.Throws<InvalidOperationException>(() => Services.SmsSender.Send(info, "1", "x")).Message);
    }

    [Fact]
    public void ForgotPassword_CodeByMailAndSmsThenKeyAndNewPasswordOpenTheVault()
    {
        using var smtp = SimpleSmtpServer.Start(2526);
        using var gateway = new Gateway();
        // Recovery is armed with SMS and the vault locked, so Run starts at the login screen.
        var (vault, _, key) = Armed(i => { i.Mobile = "0771234567"; i.UseSms = true; i.SmsUrl = Gateway.Url + "sms?to={to}&text={text}"; });
        vault.Lock();

        var code = "";
        // The forgot link opens the reset dialog, whose code goes out by mail and SMS together.
        using (var dialogs = new Dialogs(
            login => Call(Field<LinkLabel>(login, "_forgot"), "OnClick", EventArgs.Empty),
            forgot =>
            {
                ClickButton(forgot, "Send code");
                code = Regex.Match(Body(smtp.ReceivedEmail.Single()), @"\d{6}").Value;
                // The chosen code is sure to differ from the real one, so the first reset attempt
                // must fail.
                Set(forgot, "_code", code == "000000" ? "000001" : "000000");
                ClickButton(forgot, "Reset password and unlock");
                Set(forgot, "_code", code);
                // The key typed in lower case with spaces for dashes is still accepted.
                Set(forgot, "_key", key.ToLowerInvariant().Replace("-", " "));
                Set(forgot, "_pwd", "newpass1");
                Set(forgot, "_confirm", "newpass1");
                ClickButton(forgot, "Reset password and unlock");
            },
            Answer(DialogResult.OK), Answer(DialogResult.OK),
            main => main.Close()))
        {
            Program.Run(vault);
            // One wrong code reports the remaining tries; the right code, key and new password
            // then unlock the vault.
            Assert.Equal(new[] { "Wrong code. 4 tries left.", "Master password changed. Your client list is open." }, dialogs.Messages);
        }

        // The SMS carries the same code as the mail, encoded into the URL.
        Assert.Contains($"to=0771234567&text=Welvatro%20code%3A%20{code}", gateway.Requests.Single());
        Assert.False(new Vault().TryUnlock("secret1"));
        var reopened = new Vault();
        Assert.True(reopened.TryUnlock("newpass1"));
        // Recovery stays armed: the same key still unwraps the vault key after the reset.
        Assert.Equal(reopened.KeyCopy(), Recovery.TryUnwrapVaultKey(Recovery.Load(), key));
    }

    [Fact]
    public void RecoveryKey_OnlyTheRightKeyUnwrapsAndItFollowsAPasswordChange()
    {
        var (vault, info, key) = Armed();
        // Any other key yields null, never a wrong key.
        Assert.Null(Recovery.TryUnwrapVaultKey(info, Recovery.NewRecoveryKey()));

        Assert.True(vault.ChangeMasterPassword("other-password"));
        // After a password change, the saved recovery file and the old recovery key still unwrap
        // the current vault key.
        Assert.Equal(vault.KeyCopy(), Recovery.TryUnwrapVaultKey(Recovery.Load(), key));
    }

    [Fact]
    public void RecoveryFile_WhoseCopyCannotBeRead_IsSwitchedOff()
    {
        var (vault, info, _) = Armed();
        // Armed for another vault key, so the current key cannot read the recovery key back.
        Recovery.Arm(info, Crypto.DeriveKey("another", Crypto.NewSalt()), Recovery.NewRecoveryKey());
        Recovery.Save(info);

        // The password change reports false, and recovery ends up switched off.
        Assert.False(vault.ChangeMasterPassword("other-password"));
        Assert.False(Recovery.Load().IsArmed);
    }
}
