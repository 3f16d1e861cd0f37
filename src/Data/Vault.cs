using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Welvatro.Models;
using Welvatro.Security;

namespace Welvatro.Data;

/// <summary>
/// Holds the decrypted store in memory while unlocked. Every save re-encrypts
/// the whole file.
/// </summary>
public class Vault
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    public string FilePath { get; }
    public Store Store { get; private set; } = new();
    public bool IsOpen { get; private set; }

    private byte[] _key = Array.Empty<byte>();
    private byte[] _salt = Array.Empty<byte>();

    public Vault(string? filePath = null)
    {
        FilePath = filePath ?? DefaultPath;
        // The folder is created up front so the first Save can write its temp file without
        // failing.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
    }

    public static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Welvatro", "clients.vault");

    public bool Exists => File.Exists(FilePath);

    /// <summary>Creates a brand-new, empty vault protected by the master password.</summary>
    public void Create(string masterPassword)
    {
        // Create always starts with a new salt, so no key from an earlier vault can open the new
        // file.
        _salt = Crypto.NewSalt();
        _key = Crypto.DeriveKey(masterPassword, _salt);
        Store = new Store();
        IsOpen = true;
        Save();

        // A fresh start gets a fresh recovery kit: an old Recovery.txt from a
        // previous install must never work against this new vault.
        if (IsDefaultVault)
        {
            try { Recovery.Disarm(); }
            catch { /* recovery is optional; setup still succeeds */ }
        }
    }

    /// <summary>Copy of the derived key. Callers that cache sessions must take a copy,
    /// never hold this reference - <see cref="Lock"/> zeroes it.</summary>
    internal byte[] KeyCopy() => (byte[])_key.Clone();

    /// <summary>
    /// Unlocks with an already-derived key - the fast path for a cached session,
    /// which skips the key-derivation step. Returns false when the key no longer
    /// fits the file (the password changed or a recovery replaced the master key),
    /// in which case the caller must fall back to <see cref="TryUnlock"/>.
    /// </summary>
    internal bool TryUnlockWithKey(byte[] key)
    {
        var raw = File.ReadAllBytes(FilePath);
        // The salt is read from the file so that, once unlocked, later saves keep the same salt
        // and the cached key stays valid.
        var salt = Crypto.ReadSalt(raw);
        byte[] plain;
        try { plain = Crypto.Decrypt(raw, key); }
        catch (System.Security.Cryptography.CryptographicException) { return false; }

        Store = JsonSerializer.Deserialize<Store>(Encoding.UTF8.GetString(plain)) ?? new Store();
        // A copy is kept because Lock zeroes _key, which must not clear the caller's cached key.
        _key = (byte[])key.Clone();
        _salt = salt;
        IsOpen = true;
        return true;
    }

    /// <summary>Returns false on wrong password.</summary>
    public bool TryUnlock(string masterPassword)
    {
        var raw = File.ReadAllBytes(FilePath);
        var salt = Crypto.ReadSalt(raw);
        // Key derivation runs before decryption; a wrong password only shows up as a
        // CryptographicException.
        var key = Crypto.DeriveKey(masterPassword, salt);
        byte[] plain;
        try { plain = Crypto.Decrypt(raw, key); }
        catch (System.Security.Cryptography.CryptographicException) { return false; }

        Store = JsonSerializer.Deserialize<Store>(Encoding.UTF8.GetString(plain)) ?? new Store();
        _key = (byte[])key.Clone();
        _salt = salt;
        IsOpen = true;
        return true;
    }

    /// <summary>Recovery only ever protects the default vault (a user can relocate
    /// theirs, but then the recovery data would describe the wrong file).</summary>
    private bool IsDefaultVault =>
        string.Equals(FilePath, DefaultPath, StringComparison.OrdinalIgnoreCase);

    public void Lock()
    {
        // The key bytes are zeroed before the reference is dropped so they do not linger in
        // memory.
        Array.Clear(_key);
        _key = Array.Empty<byte>();
        Store = new Store();
        IsOpen = false;
    }

    public void Save()
    {
        if (!IsOpen) throw new InvalidOperationException("Vault is locked.");
        var plain = JsonSerializer.SerializeToUtf8Bytes(Store, JsonOpts);
        var encrypted = Crypto.Encrypt(plain, _key, _salt);
        var tmp = FilePath + ".tmp";
        // Writing to a temp file first means a failed write leaves the current vault untouched.
        File.WriteAllBytes(tmp, encrypted);
        if (File.Exists(FilePath))
        {
            var bak = FilePath + ".bak";
            // The previous file is copied to .bak before being replaced; only one generation is
            // kept.
            File.Copy(FilePath, bak, overwrite: true);
        }
        File.Move(tmp, FilePath, overwrite: true);
    }

    /// <summary>
    /// Changes the master password with a fresh salt. Returns false when the vault
    /// re-encrypted but the recovery kit could not be refreshed.
    /// </summary>
    public bool ChangeMasterPassword(string newPassword)
    {
        // The old key is kept only so the recovery kit can be re-wrapped from it to the new key.
        var oldKey = _key;
        _salt = Crypto.NewSalt();
        _key = Crypto.DeriveKey(newPassword, _salt);
        // The vault is re-encrypted before recovery is refreshed, so a recovery failure never
        // blocks the password change.
        Save();

        if (!IsDefaultVault) return true;
        try { return Recovery.OnMasterKeyChanged(oldKey, _key); }
        catch { return false; }
    }

    /// <summary>Exports an encrypted backup with a separate password.</summary>
    public void ExportBackup(string path, string backupPassword)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(Store, JsonOpts);
        // The backup gets its own salt and password, independent of the master key.
        var salt = Crypto.NewSalt();
        var key = Crypto.DeriveKey(backupPassword, salt);
        File.WriteAllBytes(path, Crypto.Encrypt(plain, key, salt));
    }

    /// <summary>
    /// Imports a backup. replaceAll=true overwrites the file (confirm first in UI);
    /// otherwise clients are merged in, keyed by Id (backup wins on conflict).
    /// </summary>
    public int ImportBackup(string path, string backupPassword, bool replaceAll)
    {
        var raw = File.ReadAllBytes(path);
        var salt = Crypto.ReadSalt(raw);
        var key = Crypto.DeriveKey(backupPassword, salt);
        byte[] plain;
        try { plain = Crypto.Decrypt(raw, key); }
        catch (System.Security.Cryptography.CryptographicException) { return -1; }

        var incoming = JsonSerializer.Deserialize<Store>(Encoding.UTF8.GetString(plain)) ?? new Store();
        if (replaceAll)
        {
            Store = incoming;
        }
        else
        {
            foreach (var c in incoming.Clients)
            {
                // Merging replaces by Id, so a client present in both keeps the backup's version
                // and the result has no duplicate Ids.
                var existing = Store.Clients.FirstOrDefault(x => x.Id == c.Id);
                if (existing != null) Store.Clients.Remove(existing);
                Store.Clients.Add(c);
            }
            // A log entry already present (same PC, same time) is not added again, so merging the
            // same backup twice keeps one copy of its history.
            var known = Store.Logs.Select(l => (l.PcId, l.At)).ToHashSet();
            Store.Logs.AddRange(incoming.Logs.Where(l => !known.Contains((l.PcId, l.At))));
        }
        Save();
        // The count is of clients in the backup, not of clients newly added.
        return incoming.Clients.Count;
    }

    public void LogConnection(Client client, Pc pc)
    {
        pc.LastConnected = DateTime.Now;
        Store.Logs.Add(new ConnectionLog
        {
            PcId = pc.Id,
            ClientName = client.Display,
            PcLabel = pc.Label,
            At = pc.LastConnected.Value,
        });
        // keep the log bounded
        if (Store.Logs.Count > 5000) Store.Logs.RemoveRange(0, Store.Logs.Count - 5000);
        Save();
    }
}
