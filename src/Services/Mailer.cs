/*
 * Builds the subject, mail and SMS texts for the recovery code and the recovery key, and sends one
 * mail over SMTP with the account in RecoveryInfo as both sender and login.
 */
using System.Net;
using System.Net.Mail;
using Welvatro.Security;
namespace Welvatro.Services;

/// <summary>
/// Sends the recovery mails from the owner's own Gmail account, signed in with its app
/// password. The SMTP host, port and SSL come from mailSettings in Welvatro.exe.config.
/// </summary>
public static class Mailer
{
    public const string OtpSubject = "Welvatro password reset code";
    public const string KeySubject = "Welvatro recovery key";

    public static string OtpBody(string code) =>
        $"Your Welvatro code is {code}.\r\n\r\nIt is valid for 10 minutes. If you did not ask to reset your master password, ignore this email.";

    public static string OtpSms(string code) => $"Welvatro code: {code}";

    public static string KeyBody(string recoveryKey) =>
        $"Your Welvatro recovery key:\r\n\r\n    {recoveryKey}\r\n\r\n" +
        "Keep this email. If you forget your master password, choose \"Forgot master password?\"\r\n" +
        "on the login screen and enter this key together with the 6-digit code Welvatro sends you.";

    /// <summary>
    /// Only SmtpException is turned into an InvalidOperationException naming the recipient and
    /// adding the inner exception's text; any other exception passes through unchanged.
    /// </summary>
    public static void Send(RecoveryInfo info, string to, string subject, string body)
    {
        using var client = new SmtpClient { Credentials = new NetworkCredential(info.Email, info.AppPassword) };
        using var mail = new MailMessage(info.Email, to, subject, body);
        try { client.Send(mail); }
        catch (SmtpException ex)
        {
            var reason = ex.InnerException is null ? ex.Message : ex.Message + " " + ex.InnerException.Message;
            throw new InvalidOperationException($"The email to {to} could not be sent: {reason}", ex);
        }
    }
}
