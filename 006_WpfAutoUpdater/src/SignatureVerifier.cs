using System.Security.Cryptography;
using System.Text.Json;

namespace WpfAutoUpdater;

/// <summary>
/// ECDSA signing of the update itself (the update is a folder of files, so we sign the build
/// manifest — a SHA-256 of every file — and verify it against the publisher public key.
/// TLS alone can't stop a bad/compromised server).
/// Static: no runner/logging/reporter instance involved.
/// </summary>
public static class SignatureVerifier
{
    public const string ManifestName = "_manifest.json";
    public const string SignatureName = "_manifest.sig";

    /// <summary>
    /// Verify staging: a valid signature over the build artifact <c>_manifest.json</c>, whose
    /// per-file SHA-256s every file on disk (other than manifest/signature) must match exactly.
    /// Throws InvalidOperationException on any mismatch.
    /// </summary>
    public static void Verify(string stagingDir, string publicKeySpkiBase64)
    {
        var manifestPath = Path.Combine(stagingDir, ManifestName);
        var sigPath = Path.Combine(stagingDir, SignatureName);
        if (!File.Exists(manifestPath) || !File.Exists(sigPath))
            throw new InvalidOperationException("Update is not signed (missing manifest/signature).");

        var data = File.ReadAllBytes(manifestPath);
        var sig = Convert.FromBase64String(File.ReadAllText(sigPath).Trim());

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeySpkiBase64), out _);
        // Signature is checked over the raw manifest bytes before parsing, so nothing unsigned is
        // ever deserialized or trusted.
        if (!ecdsa.VerifyData(data, sig, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            throw new InvalidOperationException("Update signature is invalid (not signed by the publisher).");

        var manifest = JsonSerializer.Deserialize<Dictionary<string, string>>(data)
                       ?? throw new InvalidOperationException("Update manifest is unreadable.");
        // Paths compare case-insensitively here, but the lookup below uses the manifest's own
        // case-sensitive dictionary, so an on-disk name must match the signed key's exact case.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.GetFiles(stagingDir, "*", SearchOption.AllDirectories))
        {
            // Forward slashes make the key match the one Sign wrote, whichever OS built or checks
            // the update.
            var rel = Path.GetRelativePath(stagingDir, file).Replace('\\', '/');
            // Manifest and signature are excluded at the root only; a file of the same name in a
            // subfolder must still be listed.
            if (rel == ManifestName || rel == SignatureName)
                continue;
            if (!manifest.TryGetValue(rel, out var expected))
                throw new InvalidOperationException("Update contains an unsigned file: " + rel);
            var actual = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file)));
            // Hex case is ignored; Sign always writes lowercase, so this only tolerates hand-made
            // manifests.
            if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Update file hash mismatch: " + rel);
            seen.Add(rel);
        }
        // A file that was in the signed manifest but isn't on disk is just as forbidden —
        // otherwise an attacker who can write the staging folder could strip a file after signing.
        foreach (var rel in manifest.Keys)
            if (!seen.Contains(rel))
                throw new InvalidOperationException("Update is missing a signed file: " + rel);
    }

    /// <summary>Builder side: hash every file and sign the manifest.</summary>
    public static void Sign(string dir, ECDsa privateKey)
    {
        // Ordinal sorting makes the serialized manifest byte-identical for the same files, so
        // re-signing an unchanged folder gives the same manifest.
        var entries = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(dir, file).Replace('\\', '/');
            if (rel == ManifestName || rel == SignatureName)
                continue;
            entries[rel] = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file)));
        }

        // These exact bytes are both written and signed; any reformatting of the file afterwards
        // breaks verification.
        var manifest = JsonSerializer.SerializeToUtf8Bytes(entries);
        // An old manifest or signature in the folder is skipped above and overwritten here.
        File.WriteAllBytes(Path.Combine(dir, ManifestName), manifest);
        File.WriteAllText(Path.Combine(dir, SignatureName),
            Convert.ToBase64String(privateKey.SignData(manifest, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)));
    }
}
