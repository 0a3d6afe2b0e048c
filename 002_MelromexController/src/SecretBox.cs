using System.Security.Cryptography;
using System.Text;

namespace Melromex.Controller;

/// <summary>
/// Seals and opens a password for this machine alone, through Windows' own
/// per-user key (DPAPI) — another Windows account cannot unwrap it, and neither
/// can another machine.
/// </summary>
public static class SecretBox
{
    // The "dp1:" tag marks a sealed value; a value without it is not opened.
    private const string Prefix = "dp1:";
    /// <summary>
    /// Extra entropy: the same user's other DPAPI blobs cannot be opened as one of these, nor these
    /// as theirs.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("melromex-operator-hosts");

    /// <summary>
    /// Bound to the current Windows user; a copy of the book taken to another user or machine opens
    /// to null.
    /// </summary>
    public static string Seal(string plain)
    {
        var sealed_ = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy,
            DataProtectionScope.CurrentUser);
        return Prefix + Convert.ToBase64String(sealed_);
    }

    /// <summary>The password, or <c>null</c> when the value does not open on this
    /// machine (no tag, a foreign seal, another user's file, or a truncated one), so
    /// the caller falls back to no saved password rather than to garbage.</summary>
    public static string? Open(string sealedText)
    {
        try
        {
            // Ordinal, so the tag match never depends on culture.
            if (!sealedText.StartsWith(Prefix, StringComparison.Ordinal)) return null;
            // Bad base64 and failed unprotect both throw and come back as null.
            var bytes = ProtectedData.Unprotect(
                Convert.FromBase64String(sealedText[Prefix.Length..]),
                Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            return null;
        }
    }
}
