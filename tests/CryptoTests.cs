/*
 * Checks that Encrypt and Decrypt round-trip, that the salt can be read back from the blob, and
 * that both a wrong key and one flipped byte make Decrypt throw CryptographicException instead of
 * returning altered data.
 */
using System.Security.Cryptography;
using System.Text;
using Welvatro.Security;

namespace Welvatro.Tests;

public class CryptoTests
{
    [Fact]
    public void Decrypt_NeedsTheRightKeyAndAnUnalteredBlob()
    {
        var salt = Crypto.NewSalt();
        var key = Crypto.DeriveKey("secret1", salt);
        var blob = Crypto.Encrypt(Encoding.UTF8.GetBytes("clients"), key, salt);

        Assert.Equal(salt, Crypto.ReadSalt(blob));
        Assert.Equal("clients", Encoding.UTF8.GetString(Crypto.Decrypt(blob, key)));
        Assert.Throws<CryptographicException>(() => Crypto.Decrypt(blob, Crypto.DeriveKey("secret2", salt)));
        blob[blob.Length / 2] ^= 1;
        Assert.Throws<CryptographicException>(() => Crypto.Decrypt(blob, key));
    }
}
