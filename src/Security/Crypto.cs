using System.Security.Cryptography;
using System.Text;
namespace Welvatro.Security;

/// <summary>
/// Password-based authenticated encryption for the vault, backups and recovery data.
/// A blob is salt | IV | AES-256-CBC ciphertext | HMAC-SHA256 over salt, IV and ciphertext.
/// The MAC is checked before anything is decrypted, so a wrong key or an altered blob
/// throws <see cref="CryptographicException"/>.
/// </summary>
public static class Crypto
{
    const int SaltSize = 16, IvSize = 16, MacSize = 32, KeySize = 32;
    const int Iterations = 200_000;

    public static byte[] NewSalt() => RandomBytes(SaltSize);

    /// <summary>PBKDF2 with SHA-256: slow on purpose, so passwords cannot be guessed quickly.</summary>
    public static byte[] DeriveKey(string password, byte[] salt)
    {
        using var kdf = new Rfc2898DeriveBytes(password, salt, Iterations, HashAlgorithmName.SHA256);
        return kdf.GetBytes(KeySize);
    }

    public static byte[] Encrypt(byte[] plain, byte[] key, byte[] salt)
    {
        var iv = RandomBytes(IvSize);
        byte[] cipher;
        using (var aes = NewAes(key, iv))
        using (var enc = aes.CreateEncryptor())
            cipher = enc.TransformFinalBlock(plain, 0, plain.Length);

        var blob = new byte[SaltSize + IvSize + cipher.Length + MacSize];
        Buffer.BlockCopy(salt, 0, blob, 0, SaltSize);
        Buffer.BlockCopy(iv, 0, blob, SaltSize, IvSize);
        Buffer.BlockCopy(cipher, 0, blob, SaltSize + IvSize, cipher.Length);
        var mac = Mac(key, blob, blob.Length - MacSize);
        Buffer.BlockCopy(mac, 0, blob, blob.Length - MacSize, MacSize);
        return blob;
    }

    /// <summary>The salt stored at the front of a blob, readable before any key exists.</summary>
    public static byte[] ReadSalt(byte[] blob)
    {
        CheckLength(blob);
        var salt = new byte[SaltSize];
        Buffer.BlockCopy(blob, 0, salt, 0, SaltSize);
        return salt;
    }

    public static byte[] Decrypt(byte[] blob, byte[] key)
    {
        CheckLength(blob);
        var body = blob.Length - MacSize;
        var expected = Mac(key, blob, body);
        // Compared in constant time, so the check gives away nothing about where it failed.
        var diff = 0;
        for (int i = 0; i < MacSize; i++) diff |= expected[i] ^ blob[body + i];
        if (diff != 0) throw new CryptographicException("Wrong key, or the data was altered.");

        var iv = new byte[IvSize];
        Buffer.BlockCopy(blob, SaltSize, iv, 0, IvSize);
        using var aes = NewAes(key, iv);
        using var dec = aes.CreateDecryptor();
        return dec.TransformFinalBlock(blob, SaltSize + IvSize, body - SaltSize - IvSize);
    }

    static void CheckLength(byte[] blob)
    {
        if (blob.Length < SaltSize + IvSize + 16 + MacSize)
            throw new CryptographicException("This is not an encrypted Welvatro file.");
    }

    static Aes NewAes(byte[] key, byte[] iv)
    {
        var aes = Aes.Create();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        aes.Key = SubKey(key, "enc");
        aes.IV = iv;
        return aes;
    }

    static byte[] Mac(byte[] key, byte[] data, int count)
    {
        using var hmac = new HMACSHA256(SubKey(key, "mac"));
        return hmac.ComputeHash(data, 0, count);
    }

    /// <summary>Separate keys for encryption and for the MAC, both taken from the one key.</summary>
    static byte[] SubKey(byte[] key, string purpose)
    {
        using var hmac = new HMACSHA256(key);
        return hmac.ComputeHash(Encoding.ASCII.GetBytes(purpose));
    }

    static byte[] RandomBytes(int count)
    {
        var bytes = new byte[count];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(bytes);
        return bytes;
    }
}
