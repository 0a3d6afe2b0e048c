using Melromex.Controller;

namespace Melromex.Tests;

/// <summary>The seals the saved passwords rest on: the account's and this machine's.</summary>
public class SealingTests
{
    [Fact]
    public void AccountSealOpensOnlyUnderItsOwnKeyAndWhole()
    {
        // The leading space and the capitals in the address do not change the key; the next line
        // shows both forms derive the same one.
        var key = AccountCipher.DeriveKey(" Rina@Melromex.test", "pw-1");
        Assert.Equal(key, AccountCipher.DeriveKey("rina@melromex.test", "pw-1"));
        Assert.NotEqual(key, AccountCipher.DeriveKey("rina@melromex.test", "pw-2"));
        var sealed_ = AccountCipher.Seal(key, "kasir-host");
        // Sealing the same text twice gives different output, yet both seals open to the same
        // text.
        Assert.NotEqual(sealed_, AccountCipher.Seal(key, "kasir-host"));
        Assert.Equal("kasir-host", AccountCipher.Open(key, sealed_));
        Assert.Null(AccountCipher.Open(AccountCipher.DeriveKey("budi@melromex.test", "pw-1"), sealed_));
        var damaged = Convert.FromBase64String(sealed_);
        // Flipping one bit of the last byte must make Open return null, never altered text.
        damaged[^1] ^= 1;
        Assert.Null(AccountCipher.Open(key, Convert.ToBase64String(damaged)));
        Assert.Null(AccountCipher.Open(key, "not base64!"));
    }

    [Fact]
    public void MachineSealOpensOnlyItsOwnTaggedValues()
    {
        var sealed_ = SecretBox.Seal("kasir-host");
        Assert.StartsWith("dp1:", sealed_);
        Assert.Equal("kasir-host", SecretBox.Open(sealed_));
        // Without the "dp1:" tag, a value is refused even when its body is a genuine seal.
        Assert.Null(SecretBox.Open(sealed_[4..]));
        // A well-formed tagged value that this machine did not seal is refused.
        Assert.Null(SecretBox.Open("dp1:" + Convert.ToBase64String(new byte[40])));
        Assert.Null(SecretBox.Open("dp1:%%%"));
    }

    [Fact]
    public void StoredKeyIsUsableOnlyWhenPresentAndBase64()
    {
        Assert.Equal(new byte[] { 1, 2 }, new StoredSession { Key = "AQI=" }.KeyBytes());
        Assert.Null(new StoredSession { Key = null }.KeyBytes());
        // Base64 without its padding is refused, not read as the two bytes.
        Assert.Null(new StoredSession { Key = "AQI" }.KeyBytes());
    }
}
