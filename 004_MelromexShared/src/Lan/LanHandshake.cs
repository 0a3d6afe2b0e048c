/*
 * Runs an SRP-6 password handshake over a raw stream and, on success, wraps that stream in a
 * SecureChannel keyed by the derived session key. Every message is a blob: a 4-byte big-endian
 * length followed by that many bytes. The server sends salt and B, reads A and M1, then answers
 * with M2, or with an empty blob on failure; the client mirrors that order. The ticket variants
 * first send a UTF-8 ticket id, which the server resolves to a salt, a verifier and caller data.
 * Short reads, bad lengths and failed proofs return null rather than throwing.
 */
using System.Buffers.Binary;
using Org.BouncyCastle.Crypto.Agreement.Srp;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace Melromex.Shared.Lan;

public static class LanHandshake
{
    private const int MaxBlob = 4096;
    public static async Task<SecureChannel?> ServerAsync(
        Stream s, byte[] salt, byte[] verifier, CancellationToken ct)
    {
        var srp = new SrpServer(salt);
        var b = srp.StepB(verifier);
        await WriteBlob(s, salt, ct);
        await WriteBlob(s, b, ct);
        var a = await ReadBlob(s, ct);
        var m1 = await ReadBlob(s, ct);
        // Null here means the stream ended early or a length prefix fell outside 0..4096; nothing
        // is written back.
        if (a is null || m1 is null) return null;
        var m2 = srp.StepM2(a, m1);
        if (m2 is null || srp.SessionKey is null)
        {
            // An empty blob tells the client the proof failed, and ClientAsync treats a
            // zero-length M2 as failure.
            await WriteBlob(s, Array.Empty<byte>(), ct);
            return null;
        }
        await WriteBlob(s, m2, ct);
        return new SecureChannel(s, srp.SessionKey, isServer: true);
    }

    public static async Task<SecureChannel?> ClientAsync(
        Stream s, string password, CancellationToken ct)
    {
        var salt = await ReadBlob(s, ct);
        // An empty salt is also what TicketServerAsync sends for an unknown ticket id, so the
        // client stops here.
        if (salt is null || salt.Length == 0) return null;
        var serverB = await ReadBlob(s, ct);
        if (serverB is null || serverB.Length == 0) return null;
        var srp = new SrpClient();
        var (a, m1) = srp.Begin(salt, serverB, password);
        await WriteBlob(s, a, ct);
        await WriteBlob(s, m1, ct);
        var m2 = await ReadBlob(s, ct);
        if (m2 is null || m2.Length == 0 || !srp.VerifyM2(m2) || srp.SessionKey is null)
            return null;
        return new SecureChannel(s, srp.SessionKey, isServer: false);
    }
    public static async Task<(SecureChannel Channel, T Info)?> TicketServerAsync<T>(
        Stream s,
        Func<string, (byte[] Salt, byte[] Verifier, T Info)?> take,
        CancellationToken ct)
    {
        var idBytes = await ReadBlob(s, ct);
        if (idBytes is null || idBytes.Length == 0) return null;
        var ticket = take(System.Text.Encoding.UTF8.GetString(idBytes));
        if (ticket is null) { await WriteBlob(s, Array.Empty<byte>(), ct); return null; }

        var channel = await ServerAsync(s, ticket.Value.Salt, ticket.Value.Verifier, ct);
        return channel is null ? null : (channel, ticket.Value.Info);
    }

    public static async Task<SecureChannel?> TicketClientAsync(
        Stream s, string ticketId, string secret, CancellationToken ct)
    {
        await WriteBlob(s, System.Text.Encoding.UTF8.GetBytes(ticketId), ct);
        return await ClientAsync(s, secret, ct);
    }

    private static async Task WriteBlob(Stream s, byte[] data, CancellationToken ct)
    {
        var len = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(len, data.Length);
        await s.WriteAsync(len, ct);
        if (data.Length > 0) await s.WriteAsync(data, ct);
        await s.FlushAsync(ct);
    }

    private static async Task<byte[]?> ReadBlob(Stream s, CancellationToken ct)
    {
        var len = new byte[4];
        if (!await Exact(s, len, ct)) return null;
        var n = BinaryPrimitives.ReadInt32BigEndian(len);
        // Lengths outside 0..4096 are refused before allocating, so a corrupt prefix cannot force
        // a large buffer.
        if (n < 0 || n > MaxBlob) return null;
        if (n == 0) return Array.Empty<byte>();
        var buf = new byte[n];
        return await Exact(s, buf, ct) ? buf : null;
    }

    private static async Task<bool> Exact(Stream s, byte[] buf, CancellationToken ct)
    {
        var read = 0;
        while (read < buf.Length)
        {
            var got = await s.ReadAsync(buf.AsMemory(read), ct);
            // ReadAsync returning 0 means end of stream, so a partly filled buffer also reports
            // failure.
            if (got == 0) return false;
            read += got;
        }
        return true;
    }
}
