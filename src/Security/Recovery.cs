using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace Welvatro.Security;

/// <summary>
/// Forgot-password recovery.
/// 
/// A random recovery key is generated and handed to the owner. A copy of the vault
/// key is wrapped under a key derived from it, so the owner can open the vault and
/// pick a new master password without knowing the old one.
/// 
/// The recovery key itself is also kept, wrapped under the vault key, so recovery
/// can be re-armed whenever the vault key changes.
/// </summary>
public static class Recovery
{
    static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
    // Unambiguous characters only - the key is typed by hand after being printed.
    const string KeyAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public static string FolderPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Welvatro");

    public static string FilePath => Path.Combine(FolderPath, "recovery.json");

    public static bool Exists => File.Exists(FilePath);

    public static RecoveryInfo Load()
    {
        try
        {
            if (!Exists) return new RecoveryInfo();
            var info = JsonSerializer.Deserialize<RecoveryInfo>(File.ReadAllText(FilePath));
            return info ?? new RecoveryInfo();
        }
        catch
        {
            // A damaged recovery file must never lock the owner out of his data.
            return new RecoveryInfo();
        }
    }

    public static void Save(RecoveryInfo info)
    {
        Directory.CreateDirectory(FolderPath);
        // Local time, matching DateTime.Now elsewhere in the tool.
        info.UpdatedAt = DateTime.Now;
        File.WriteAllText(FilePath, JsonSerializer.Serialize(info, JsonOpts), Encoding.UTF8);
    }

    public static void Delete()
    {
        try { if (Exists) File.Delete(FilePath); } catch { /* best effort */ }
    }

    /// <summary>24 unambiguous characters in groups of four - about 120 bits of entropy.</summary>
    public static string NewRecoveryKey()
    {
        var sb = new StringBuilder();
        for (int i = 0; i < 24; i++)
        {
            // A dash before characters 4, 8, 12, 16 and 20 gives six groups of four, 29 characters
            // in all.
            if (i > 0 && i % 4 == 0) sb.Append('-');
            // GetInt32 draws uniformly over the 32 characters, so each one adds exactly 5 bits: 24
            // × 5 = 120.
            sb.Append(KeyAlphabet[RandomNumberGenerator.GetInt32(KeyAlphabet.Length)]);
        }
        return sb.ToString();
    }

    /// <summary>Dashes and spacing make a hand-typed key brittle - strip them.</summary>
    public static string Normalize(string key)
    {
        if (string.IsNullOrEmpty(key)) return "";
        var sb = new StringBuilder();
        // Upper-casing first means a key typed in lower case still matches the stored upper-case
        // form.
        foreach (var ch in key.ToUpperInvariant())
            if (char.IsLetterOrDigit(ch)) sb.Append(ch);
        return sb.ToString();
    }

    /// <summary>
    /// D6 keeps leading zeros: 4821 becomes "004821", so every code is six characters.
    /// </summary>
    public static string NewOtp() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");

    /// <summary>
    /// Wrap the CURRENT vault key under the recovery key, and keep the recovery key
    /// itself wrapped under the vault key so it can be re-armed later.
    /// </summary>
    public static void Arm(RecoveryInfo info, byte[] vaultKey, string recoveryKey)
    {
        var key = Normalize(recoveryKey);

        // The recovery key is only useful if it can decrypt the vault key -
        // wrap the vault key under a key derived from it.
        var vaultKeySalt = Crypto.NewSalt();
        var wrappingKey = Crypto.DeriveKey(key, vaultKeySalt);
        // The salt is passed to Encrypt and read back with Crypto.ReadSalt when unwrapping, so
        // nothing else has to be stored beside the blob.
        info.WrappedKey = Convert.ToBase64String(Crypto.Encrypt(vaultKey, wrappingKey, vaultKeySalt));

        var recoveryKeySalt = Crypto.NewSalt();
        // The recovery key is stored in its normalized form, so unwrapping it later gives input
        // that Normalize leaves unchanged.
        info.WrappedRecoveryKey = Convert.ToBase64String(
            Crypto.Encrypt(Encoding.UTF8.GetBytes(key), vaultKey, recoveryKeySalt));
    }

    /// <summary>Try to get the vault key back using the printed recovery key.</summary>
    public static byte[]? TryUnwrapVaultKey(RecoveryInfo info, string recoveryKey)
    {
        if (!info.IsArmed) return null;
        try
        {
            var blob = Convert.FromBase64String(info.WrappedKey);
            var salt = Crypto.ReadSalt(blob);
            // Normalize lets "abcd-efgh..." and "ABCDEFGH..." derive the same key; a wrong key
            // fails in Decrypt and ends up as null.
            var key = Crypto.DeriveKey(Normalize(recoveryKey), salt);
            return Crypto.Decrypt(blob, key);
        }
        catch
        {
            // Wrong key, or a file we cannot read - never crash the reset screen.
            return null;
        }
    }

    /// <summary>
    /// Read the recovery key back with the OLD vault key, then re-arm it for the
    /// NEW one, so the printed key keeps working after the vault key changes.
    /// Returns false when the recovery key cannot be read - in which case recovery
    /// is switched OFF rather than left pointing at a stale key.
    /// </summary>
    public static bool OnMasterKeyChanged(byte[] oldVaultKey, byte[] newVaultKey)
    {
        if (!Exists) return true;
        var info = Load();
        if (!info.IsArmed) return true;   // nothing armed, nothing to refresh

        string normalized;
        try
        {
            var blob = Convert.FromBase64String(info.WrappedRecoveryKey);
            // Only the old vault key can open this copy; it must be read before Arm replaces both
            // wrapped values under the new key.
            normalized = Encoding.UTF8.GetString(Crypto.Decrypt(blob, oldVaultKey));
        }
        catch
        {
            // Cannot be read with the old key - switch recovery off
            // rather than leave a key that quietly stops working.
            info.WrappedKey = ""; info.WrappedRecoveryKey = "";
            // Saving the cleared fields turns recovery off on disk, so the reset screen reports it
            // as never set up instead of trying a key that can no longer be read.
            Save(info);
            return false;
        }

        // The same normalized recovery key is wrapped again with fresh salts, so the printed key
        // stays valid while both blobs now depend on the new vault key.
        Arm(info, newVaultKey, normalized);
        Save(info);
        return true;
    }

    /// <summary>Explicitly switch recovery off.</summary>
    public static void Disarm()
    {
        if (!Exists) return;
        var info = Load();
        info.WrappedKey = "";
        info.WrappedRecoveryKey = "";
        Save(info);
    }

    /// <summary>jo***@example.com - enough to recognise the mailbox, not to leak it.</summary>
    public static string MaskEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@')) return email ?? "";
        // Splitting at most in two leaves any later '@' inside the domain part.
        var parts = email.Split('@', 2);
        var local = parts[0];
        var shown = local.Length <= 2 ? local[..Math.Min(1, local.Length)] : local[..2];
        // At least three stars, so a short name doesn't give away its length.
        return shown + new string('*', Math.Max(3, local.Length - shown.Length)) + "@" + parts[1];
    }

    /// <summary>Shows only the last three digits of a number longer than four characters.</summary>
    public static string MaskMobile(string mobile)
    {
        if (string.IsNullOrWhiteSpace(mobile)) return "";
        var m = mobile.Trim();
        // Four characters or fewer are shown as they are; "0771234567" becomes "*******567".
        return m.Length <= 4
            ? m
            : new string('*', m.Length - 3) + m[^3..];
    }
}
