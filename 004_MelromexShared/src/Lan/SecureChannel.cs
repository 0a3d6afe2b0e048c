/*
 * Encrypts and authenticates messages over a stream with AES-GCM, using the session key from
 * LanHandshake. A frame is a 5-byte header (big-endian payload length plus a binary flag), a
 * 12-byte nonce, the ciphertext and a 16-byte tag; the flag byte is bound in as associated data.
 * Each nonce is a direction byte plus a per-direction counter, so a receiver accepts only the next
 * sequence number it expects. After a framing or integrity error the channel is marked broken, and
 * every later call throws.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Melromex.Shared.Lan;

public sealed class SecureChannel : IDisposable
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int HeaderSize = 5;

    private const int MaxFrame = 32 * 1024 * 1024;

    private readonly Stream _inner;
    private readonly AesGcm _aes;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Opposite prefixes on the two sides keep each direction's nonces distinct under the shared
    /// key.
    /// </summary>
    private readonly byte _sendPrefix, _recvPrefix;
    private ulong _sendSeq;
    private ulong _recvSeq;
    private bool _broken;

    public SecureChannel(Stream inner, byte[] key, bool isServer)
    {
        _inner = inner;
        _aes = new AesGcm(key, TagSize);
        _sendPrefix = isServer ? (byte)0x01 : (byte)0x00;
        _recvPrefix = isServer ? (byte)0x00 : (byte)0x01;
    }

    public async Task SendAsync(ReadOnlyMemory<byte> payload, bool binary, CancellationToken ct)
    {
        if (_broken) throw new CryptographicException("channel already failed");
        // For a 100-byte payload the frame is 5 + 12 + 100 + 16 = 133 bytes; the rented array may
        // be larger, so only that span is written.
        var total = HeaderSize + NonceSize + payload.Length + TagSize;
        var buffer = ArrayPool<byte>.Shared.Rent(total);
        // The lock serialises sealing and writing, so concurrent senders cannot interleave bytes
        // or share a counter value.
        await _sendLock.WaitAsync(ct);
        try
        {
            Seal(buffer.AsSpan(0, total), payload.Span, binary);
            await _inner.WriteAsync(buffer.AsMemory(0, total), ct);
        }
        finally
        {
            _sendLock.Release();
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    private void Seal(Span<byte> frame, ReadOnlySpan<byte> payload, bool binary)
    {
        BinaryPrimitives.WriteInt32BigEndian(frame, payload.Length);
        frame[4] = binary ? (byte)0x01 : (byte)0x00;
        var nonce = frame.Slice(HeaderSize, NonceSize);
        nonce.Clear();
        nonce[0] = _sendPrefix;
        // Bytes 1 to 3 stay zero and bytes 4 to 11 carry the counter, which is post-incremented
        // here.
        BinaryPrimitives.WriteUInt64BigEndian(nonce.Slice(4), _sendSeq++);

        _aes.Encrypt(nonce, payload,
            frame.Slice(HeaderSize + NonceSize, payload.Length),
            frame.Slice(HeaderSize + NonceSize + payload.Length, TagSize),
            frame.Slice(4, HeaderSize - 4));
    }

    public async Task<(byte[] Payload, bool Binary)?> ReceiveAsync(CancellationToken ct)
    {
        if (_broken) throw new CryptographicException("channel already failed");

        var header = new byte[HeaderSize];
        // A clean end of stream before any header byte returns null; an end in the middle of a
        // frame throws from ReadExactAsync.
        if (!await ReadExactAsync(header, ct)) return null;
        var len = BinaryPrimitives.ReadInt32BigEndian(header);
        var binary = header[4] == 0x01;
        if (len < 0 || len > MaxFrame) return Fail("implausible frame length");

        var nonce = new byte[NonceSize];
        var cipher = new byte[len];
        var tag = new byte[TagSize];
        if (!await ReadExactAsync(nonce, ct) ||
            !await ReadExactAsync(cipher, ct) ||
            !await ReadExactAsync(tag, ct))
            return Fail("truncated frame");

        // The expected nonce is rebuilt from local state, so a replayed, dropped or reordered
        // frame fails here.
        if (!CryptographicOperations.FixedTimeEquals(nonce, Nonce(_recvPrefix, _recvSeq)))
            return Fail("out-of-sequence frame (replay?)");

        var plain = new byte[len];
        try
        {
            _aes.Decrypt(nonce, cipher, tag, plain, header.AsSpan(4, 1));
        }
        catch
        {
            return Fail("authentication tag mismatch");
        }
        // The counter advances only after a successful decryption.
        _recvSeq++;
        return (plain, binary);
    }
    /// <summary>
    /// Declared with the receive return type so callers can write return Fail(...), but it always
    /// throws.
    /// </summary>
    private (byte[] Payload, bool Binary)? Fail(string why)
    {
        _broken = true;
        throw new CryptographicException(why);
    }

    private static byte[] Nonce(byte prefix, ulong seq)
    {
        var nonce = new byte[NonceSize];
        nonce[0] = prefix;
        BinaryPrimitives.WriteUInt64BigEndian(nonce.AsSpan(4), seq);
        return nonce;
    }

    private async Task<bool> ReadExactAsync(byte[] buffer, CancellationToken ct)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var got = await _inner.ReadAsync(buffer.AsMemory(read), ct);
            if (got == 0)
            {
                if (read == 0) return false;
                throw Broken("truncated frame");
            }
            read += got;
        }
        return true;
    }

    private CryptographicException Broken(string why)
    {
        _broken = true;
        return new CryptographicException(why);
    }

    public void Dispose()
    {
        _aes.Dispose();
        _inner.Dispose();
    }
}
