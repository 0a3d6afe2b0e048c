using System.IO.Compression;
using System.Security.Cryptography;
using Melromex.Shared.Updating;
using WpfAutoUpdater;

namespace Melromex.Tests;

/// <summary>The checks an update passes before anything of it is applied.</summary>
public class UpdateLibraryTests
{
    [Fact]
    public void SignedFolderVerifiesAndAnyChangeIsRefused()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var spki = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        // Every case gets a fresh signed folder, so one tamper cannot leak into the next.
        string Signed()
        {
            var d = UpdatePrograms.Folder(("App.dll", "v2"), ("lib/x.dat", "data"));
            SignatureVerifier.Sign(d, key);
            return d;
        }

        // An untouched folder verifies without throwing.
        SignatureVerifier.Verify(Signed(), spki);

        var changed = Signed();
        File.WriteAllText(Path.Combine(changed, "lib/x.dat"), "DATA");
        Assert.Contains("hash mismatch", Assert.Throws<InvalidOperationException>(() => SignatureVerifier.Verify(changed, spki)).Message);
        var added = Signed();
        // Even an empty extra file is refused.
        File.WriteAllText(Path.Combine(added, "evil.dll"), "");
        Assert.Contains("unsigned file", Assert.Throws<InvalidOperationException>(() => SignatureVerifier.Verify(added, spki)).Message);
        var removed = Signed();
        File.Delete(Path.Combine(removed, "App.dll"));
        Assert.Contains("missing a signed file", Assert.Throws<InvalidOperationException>(() => SignatureVerifier.Verify(removed, spki)).Message);

        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The signature is checked against another key's public key.
        Assert.Contains("signature is invalid", Assert.Throws<InvalidOperationException>(() =>
            SignatureVerifier.Verify(Signed(), Convert.ToBase64String(other.ExportSubjectPublicKeyInfo()))).Message);
        var unsigned = UpdatePrograms.Folder(("App.dll", "v2"));
        // A folder that was never signed is refused as well.
        Assert.Throws<InvalidOperationException>(() => SignatureVerifier.Verify(unsigned, spki));
    }

    [Fact]
    public void ChecksumGuardsThePackageAndExtractionStagesIt()
    {
        var src = UpdatePrograms.Folder(("App.dll", "v2"), ("sub/readme.txt", "hi"));
        var zip = Path.Combine(Path.GetTempPath(), $"pkg-{Guid.NewGuid():N}.zip");
        ZipFile.CreateFromDirectory(src, zip);
        var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zip)));

        // Surrounding spaces are accepted. Convert.ToHexString gives upper-case hex.
        AutoUpdaterService.VerifyChecksum(zip, " " + sha + " ");
        // A well-formed checksum of other content is refused, and so is an empty one.
        Assert.Throws<InvalidOperationException>(() => AutoUpdaterService.VerifyChecksum(zip, new string('0', 64)));
        Assert.Throws<InvalidOperationException>(() => AutoUpdaterService.VerifyChecksum(zip, ""));
        Assert.True(AutoUpdaterService.IsSha256Hex(sha));
        // 'g' is not a hex digit, so 64 characters alone are not enough.
        Assert.False(AutoUpdaterService.IsSha256Hex(sha[..63] + "g"));

        // Extraction lands in a folder named with the staging prefix and keeps subfolders.
        var staging = AutoUpdaterService.ExtractUpdate(zip);
        Assert.StartsWith(UpdateStaging.Prefix, Path.GetFileName(staging));
        Assert.Equal("hi", File.ReadAllText(Path.Combine(staging, "sub", "readme.txt")));
    }

    /// <summary>
    /// Direct only when the folder is writable. Otherwise elevation is used only if not already
    /// elevated and a prompt is allowed; every other case skips.
    /// </summary>
    [Theory]
    [InlineData(true, true, false, UpdateApplyMode.Direct)]
    [InlineData(false, false, true, UpdateApplyMode.Elevated)]
    [InlineData(false, true, true, UpdateApplyMode.Skip)]
    [InlineData(false, false, false, UpdateApplyMode.Skip)]
    public void ApplyPlan(bool writable, bool elevated, bool mayPrompt, UpdateApplyMode expected) =>
        Assert.Equal(expected, UpdateApplyPlan.Decide(writable, elevated, mayPrompt));

    [Fact]
    public void WritableFolderIsSeenAsSuch()
    {
        Assert.True(UpdateApplyPlan.CanWriteTo(UpdatePrograms.Folder()));
        // A missing folder counts as not writable.
        Assert.False(UpdateApplyPlan.CanWriteTo(Path.Combine(UpdatePrograms.Folder(), "missing")));
    }

    [Fact]
    public void OnlyStaleStagingFoldersAreCleaned()
    {
        var temp = UpdatePrograms.Folder();
        var now = DateTime.UtcNow;
        var stale = Directory.CreateDirectory(Path.Combine(temp, UpdateStaging.Prefix + "old")).FullName;
        File.WriteAllText(Path.Combine(stale, "f"), "");
        // The stale folder is two hours old and the fresh one new. The foreign folder is just as
        // old but lacks the prefix, so it stays.
        Directory.SetLastWriteTimeUtc(stale, now.AddHours(-2));
        var fresh = Directory.CreateDirectory(Path.Combine(temp, UpdateStaging.Prefix + "new")).FullName;
        var foreign = Directory.CreateDirectory(Path.Combine(temp, "other-old")).FullName;
        Directory.SetLastWriteTimeUtc(foreign, now.AddHours(-2));

        Assert.Equal(1, UpdateStaging.CleanStale(temp, now));
        Assert.False(Directory.Exists(stale));
        Assert.True(Directory.Exists(fresh));
        Assert.True(Directory.Exists(foreign));
        // A missing temp folder cleans nothing and does not throw.
        Assert.Equal(0, UpdateStaging.CleanStale(Path.Combine(temp, "missing"), now));
    }
}
