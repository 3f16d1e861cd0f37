using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
namespace Welvatro.Security;

/// <summary>
/// What recovery.json holds: where the one-time code goes, the SMS gateway, and the two
/// wrapped keys. Secrets (the Gmail app password, the gateway's header value) are kept
/// protected for the current Windows user, never in plain text.
/// </summary>
public class RecoveryInfo
{
    public string Email { get; set; } = "";
    public string AppPasswordProtected { get; set; } = "";
    public string Mobile { get; set; } = "";
    public string WrappedKey { get; set; } = "";
    public string WrappedRecoveryKey { get; set; } = "";
    public DateTime UpdatedAt { get; set; }

    public bool UseSms { get; set; }
    public string SmsUrl { get; set; } = "";
    public string SmsMethod { get; set; } = "GET";
    public string SmsBody { get; set; } = "";
    public string SmsHeaderName { get; set; } = "";
    public string SmsHeaderValueProtected { get; set; } = "";

    [JsonIgnore]
    public string AppPassword
    {
        get => Unprotect(AppPasswordProtected);
        set => AppPasswordProtected = Protect(value);
    }

    [JsonIgnore]
    public string SmsHeaderValue
    {
        get => Unprotect(SmsHeaderValueProtected);
        set => SmsHeaderValueProtected = Protect(value);
    }

    [JsonIgnore]
    public bool IsArmed => WrappedKey.Length > 0 && WrappedRecoveryKey.Length > 0;

    [JsonIgnore]
    public bool CanEmail => Email.Length > 0 && AppPasswordProtected.Length > 0;

    [JsonIgnore]
    public bool CanSms => UseSms && Mobile.Length > 0 && SmsUrl.Length > 0;

    static string Protect(string plain) => string.IsNullOrEmpty(plain) ? "" :
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser));

    static string Unprotect(string stored) => stored.Length == 0 ? "" :
        Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser));
}
