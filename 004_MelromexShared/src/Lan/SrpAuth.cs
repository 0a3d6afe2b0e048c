/*
 * Wraps the BouncyCastle SRP-6 classes with fixed settings: the RFC 5054 3072-bit group, SHA-256,
 * and one constant identity shared by every password. CreateVerifier produces the salt and
 * verifier a server keeps. SrpServer runs StepB then StepM2, and SrpClient runs Begin then
 * VerifyM2. Both sides hash the raw SRP session key with SHA-256, giving the 32-byte key that
 * SecureChannel uses.
 */
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Agreement.Srp;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace Melromex.Shared.Lan;

public static class SrpAuth
{
    private const string Identity = "melromex-lan";
    private static readonly Srp6GroupParameters Group = Srp6StandardGroups.rfc5054_3072;
    private static readonly SecureRandom Rng = new();

    internal static Srp6GroupParameters Params => Group;
    internal static SecureRandom Random => Rng;
    internal static byte[] IdentityBytes => Encoding.UTF8.GetBytes(Identity);
    public static (byte[] Salt, byte[] Verifier) CreateVerifier(string password)
    {
        // A fresh 32-byte random salt on each call means the same password gives different
        // verifiers.
        var salt = RandomNumberGenerator.GetBytes(32);
        return (salt, CreateVerifier(password, salt));
    }

    public static byte[] CreateVerifier(string password, byte[] salt)
    {
        var generator = new Srp6VerifierGenerator();
        generator.Init(Group, new Sha256Digest());
        var v = generator.GenerateVerifier(salt, IdentityBytes, Encoding.UTF8.GetBytes(password));
        return v.ToByteArrayUnsigned();
    }

    /// <summary>
    /// Hashing the unsigned big-endian bytes gives both sides an identical 32-byte key.
    /// </summary>
    internal static byte[] KeyFrom(BigInteger sessionKey) => SHA256.HashData(sessionKey.ToByteArrayUnsigned());
}

public sealed class SrpServer
{
    private readonly Srp6Server _srp = new();
    private readonly byte[] _salt;
    private bool _started;

    public SrpServer(byte[] salt) => _salt = salt;
    public byte[] Salt => _salt;
    public byte[]? SessionKey { get; private set; }

    public byte[] StepB(byte[] verifier)
    {
        // new BigInteger(1, bytes) reads the bytes as a positive big-endian number, matching
        // ToByteArrayUnsigned on the sending side.
        _srp.Init(SrpAuth.Params, new BigInteger(1, verifier), new Sha256Digest(), SrpAuth.Random);
        _started = true;
        return _srp.GenerateServerCredentials().ToByteArrayUnsigned();
    }

    public byte[]? StepM2(byte[] clientA, byte[] clientM1)
    {
        // Without StepB the library state is not initialised, so this returns null instead of
        // calling into it.
        if (!_started) return null;
        try
        {
            _srp.CalculateSecret(new BigInteger(1, clientA));
            if (!_srp.VerifyClientEvidenceMessage(new BigInteger(1, clientM1))) return null;
            var m2 = _srp.CalculateServerEvidenceMessage().ToByteArrayUnsigned();
            // SessionKey is set only after the client's proof has checked out.
            SessionKey = SrpAuth.KeyFrom(_srp.CalculateSessionKey());
            return m2;
        }
        catch
        {
            // Exceptions from the library become null, the same result as a wrong password.
            return null;
        }
    }
}

public sealed class SrpClient
{
    private readonly Srp6Client _srp = new();
    private bool _begun;

    public byte[]? SessionKey { get; private set; }

    public (byte[] A, byte[] M1) Begin(byte[] salt, byte[] serverB, string password)
    {
        _srp.Init(SrpAuth.Params, new Sha256Digest(), SrpAuth.Random);
        var a = _srp.GenerateClientCredentials(salt, SrpAuth.IdentityBytes, Encoding.UTF8.GetBytes(password));
        // B is absorbed before M1 is computed because the client proof depends on the shared
        // secret.
        _srp.CalculateSecret(new BigInteger(1, serverB));
        _begun = true;
        var m1 = _srp.CalculateClientEvidenceMessage().ToByteArrayUnsigned();
        return (a.ToByteArrayUnsigned(), m1);
    }

    public bool VerifyM2(byte[] m2)
    {
        if (!_begun) return false;
        try
        {
            if (!_srp.VerifyServerEvidenceMessage(new BigInteger(1, m2))) return false;
            SessionKey = SrpAuth.KeyFrom(_srp.CalculateSessionKey());
            return true;
        }
        catch
        {
            return false;
        }
    }
}
