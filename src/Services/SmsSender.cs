using System.Net;
using Welvatro.Security;
namespace Welvatro.Services;

/// <summary>
/// Sends a text through the SMS gateway set up in SmsGatewayForm: {to} and {text} in the
/// URL (and in the POST body) are replaced by the URL-encoded number and message.
/// </summary>
public static class SmsSender
{
    public static void Send(RecoveryInfo info, string number, string text)
    {
        string Fill(string template) => template
            .Replace("{to}", Uri.EscapeDataString(number.Trim()))
            .Replace("{text}", Uri.EscapeDataString(text));

        using var client = new WebClient();
        if (info.SmsHeaderName.Length > 0) client.Headers[info.SmsHeaderName] = info.SmsHeaderValue;
        try
        {
            if (info.SmsMethod.Equals("POST", StringComparison.OrdinalIgnoreCase))
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                client.UploadString(Fill(info.SmsUrl), "POST", Fill(info.SmsBody));
            }
            else client.DownloadString(Fill(info.SmsUrl));
        }
        catch (WebException ex)
        {
            throw new InvalidOperationException("The SMS gateway did not take the message: " + ex.Message, ex);
        }
    }
}
