using System.Security.Cryptography;
using System.Text;

namespace Melromex.Controller;

/// <summary>
/// Seals the saved-host passwords that travel with the account, under a key only the account's
/// password opens: the server stores them and can read none of them.
/// </summary>
public static class AccountCipher
{
    /// <summary>PBKDF2 rounds: slow on purpose, so a stolen copy of the book is slow to guess at.</summary>
    public const int Rounds = 600_000;
    const int NonceSize = 12, TagSize = 16;

    /// <summary>A 32-byte key from the email (the salt) and the password.</summary>
    public static byte[] DeriveKey(string email, string password) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password),
            Encoding.UTF8.GetBytes("melromex-account:" + email.Trim().ToLowerInvariant()),
            Rounds, HashAlgorithmName.SHA256, 32);

    /// <summary>AES-GCM: nonce, tag and ciphertext, base64.</summary>
    public static string Seal(byte[] key, string plain)
    {
        var data = Encoding.UTF8.GetBytes(plain);
        var blob = new byte[NonceSize + TagSize + data.Length];
        var nonce = blob.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, data, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize));
        return Convert.ToBase64String(blob);
    }

    /// <summary>The plain text, or null for anything sealed under another key or damaged.</summary>
    public static string? Open(byte[] key, string sealed_)
    {
        try
        {
            var blob = Convert.FromBase64String(sealed_);
            if (blob.Length < NonceSize + TagSize) return null;
            var plain = new byte[blob.Length - NonceSize - TagSize];
            using var aes = new AesGcm(key, TagSize);
            aes.Decrypt(blob.AsSpan(0, NonceSize), blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize), plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch { return null; }
    }
}
