// Stand-in, not Windows' DPAPI: the two calls SecretBox makes, for running its tests on Linux. It
// really seals: AES-GCM under a key that is this user's alone (a random secret kept in the user's
// own folder, mixed with the user name and the scope), the entropy bound in as associated data,
// so a blob sealed by another user, under other entropy, or damaged does not open.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

public static class ProtectedData
{
    const int NonceSize = 12, TagSize = 16;

    static string SecretPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "dpapi-standin.key");

    static byte[] Key(DataProtectionScope scope)
    {
        if (!File.Exists(SecretPath))
        {
            File.WriteAllBytes(SecretPath, RandomNumberGenerator.GetBytes(32));
            File.SetUnixFileMode(SecretPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, File.ReadAllBytes(SecretPath), 32,
            info: Text.Encoding.UTF8.GetBytes($"{scope}:{Environment.UserName}"));
    }

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var blob = new byte[NonceSize + TagSize + userData.Length];
        RandomNumberGenerator.Fill(blob.AsSpan(0, NonceSize));
        using var aes = new AesGcm(Key(scope), TagSize);
        aes.Encrypt(blob.AsSpan(0, NonceSize), userData, blob.AsSpan(NonceSize + TagSize),
            blob.AsSpan(NonceSize, TagSize), optionalEntropy ?? []);
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is invalid.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(scope), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy ?? []);
        return plain;
    }
}
