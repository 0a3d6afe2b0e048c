using System.Net;
using System.Text.Json;
using Melromex.Shared;
using Melromex.Shared.Lan;

namespace Melromex.Tests;

/// <summary>The wire and screen rules Shared keeps for both clients.</summary>
public class SharedRulesTests
{
    [Fact]
    public void TileFrameRoundTripsAndRefusesLyingLengths()
    {
        var rects = new[]
        {
            new TileFrame.Rect(0, 0, 16, 8, new byte[] { 0xFF, 0xD8, 1 }),
            new TileFrame.Rect(16, 8, 4, 4, new byte[] { 0xFF, 0xD8, 2, 3 }),
        };
        // Sequence 7, a 32x16 picture, marked full, holding two rects.
        var bytes = TileFrame.Write(7, 32, 16, full: true, rects);

        var parsed = TileFrame.Parse(bytes)!;
        Assert.Equal((7u, 32, 16, true), (parsed.Seq, parsed.Width, parsed.Height, parsed.Full));
        Assert.Equal(2, parsed.Rects.Count);
        Assert.Equal(new byte[] { 0xFF, 0xD8, 2, 3 }, parsed.Rects[1].Jpeg.ToArray());

        // The last rect claims one byte more than the message holds.
        var longer = (byte[])bytes.Clone();
        // The last rect's four JPEG bytes end the message. The first byte of the four-byte length
        // just before them goes from 4 to 5.
        longer[^(4 + 4)] = 5;
        Assert.Null(TileFrame.Parse(longer));
        // A rect count past the rects present.
        var more = (byte[])bytes.Clone();
        // Offset 13 holds the rect count, raised from 2 to 3.
        more[13] = 3;
        Assert.Null(TileFrame.Parse(more));
        // A rectangle outside the picture.
        Assert.Null(TileFrame.Parse(TileFrame.Write(1, 8, 8, false, new[] { rects[1] })));
        // A plain JPEG is not a tile frame.
        Assert.Null(TileFrame.Parse(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0 }));
    }

    [Fact]
    public void TileSequenceHasHolesUntilAFullFrameAndAfterASkip()
    {
        // Accept answers whether the picture has a hole. It does from the start, and again after a
        // skipped sequence (4 never comes), until a full frame arrives. Reset restores the
        // starting state.
        var s = new TileSequence();
        Assert.True(s.Accept(1, full: false));
        Assert.False(s.Accept(2, full: true));
        Assert.False(s.Accept(3, full: false));
        Assert.True(s.Accept(5, full: false));
        Assert.True(s.Accept(6, full: false));
        Assert.False(s.Accept(7, full: true));
        Assert.False(s.Accept(8, full: false));
        s.Reset();
        Assert.True(s.Accept(9, full: false));
    }

    [Fact]
    public void ClickLandsOnThePictureOrNowhere()
    {
        // 1000x500 view, 1920x1080 picture: 888.9 wide with bars of 55.6 at each side.
        Assert.Equal(new NormalizedPoint(0.5, 0.5), Viewport.ClickToNormalized(500, 250, 1000, 500, 1920, 1080));
        // Scale is min(1000/1920, 500/1080) = 0.463, so the picture is 888.9 wide. x=40 falls in
        // the left bar, which spans 0 to 55.6.
        Assert.Null(Viewport.ClickToNormalized(40, 250, 1000, 500, 1920, 1080));
        // The right bar starts at 1000 - 55.6 = 944.4.
        Assert.Null(Viewport.ClickToNormalized(960, 250, 1000, 500, 1920, 1080));
        // Just inside the left edge; the top row maps to Y = 0.
        Assert.Equal(0, Viewport.ClickToNormalized(56, 0, 1000, 500, 1920, 1080)!.Value.Y);
        // A view of zero width maps nothing.
        Assert.Null(Viewport.ClickToNormalized(1, 1, 0, 500, 1920, 1080));
    }

    [Theory]
    [InlineData("10.1.2.3", true, true)]
    [InlineData("172.16.0.1", true, true)]
    [InlineData("172.32.0.1", false, false)]
    [InlineData("192.168.1.5", true, true)]
    [InlineData("169.254.3.4", true, true)]
    [InlineData("8.8.8.8", false, false)]
    [InlineData("fe80::1", true, false)]
    [InlineData("fd00::1", true, true)]
    public void PrivateAndAdvertisableAddresses(string ip, bool isPrivate, bool advertisable)
    {
        // Per the data, link-local IPv6 (fe80::) counts as private but is not advertised, while
        // link-local IPv4 (169.254) is advertised.
        var addr = IPAddress.Parse(ip);
        Assert.Equal(isPrivate, LanEndpoint.IsPrivate(addr));
        Assert.Equal(advertisable, LanEndpoint.IsAdvertisable(addr));
    }

    [Theory]
    [InlineData("192.168.1.20", true)]
    [InlineData(" fd00::5 ", true)]
    [InlineData("123456789", false)]
    [InlineData("123 456 789", false)]
    [InlineData("10.1", false)]
    [InlineData("192.168.1.5:80", false)]
    [InlineData("", false)]
    public void TypedTargets(string text, bool ok)
    {
        // Only a bare address parses, with surrounding spaces trimmed. Host ids, partial addresses
        // and address:port are refused, and addr is null on failure.
        Assert.Equal(ok, LanEndpoint.TryParseTarget(text, out var addr));
        Assert.Equal(ok, addr is not null);
    }

    [Fact]
    public void SessionRequestEntriesDecodeOrAreRefused()
    {
        using var full = JsonDocument.Parse("""
            {"id":42,"kind":"join","status":"claimed","note":"printer","machine":"KASIR-1",
             "device_id":7,"host_id":123456789,"device":{"name":"Till","online":true},
             "client":{"name":"Toko A"},"claimed_by":{"name":"Rina"},"age_minutes":5}
            """);
        var q = SessionRequestInfo.FromJson(full.RootElement)!;
        Assert.Equal((42L, "join", "claimed", "printer", "KASIR-1"), (q.Id, q.Kind, q.Status, q.Note, q.Machine));
        Assert.Equal((7L, "123456789", "Till", true), (q.DeviceId, q.HostId, q.DeviceName, q.DeviceOnline));
        Assert.Equal(("Toko A", "Rina", 5), (q.ClientName, q.ClaimedBy, q.AgeMinutes));

        // Missing fields fall back to "help" and "open". An online flag sent as a string is not a
        // bool, so it reads as false.
        using var bare = JsonDocument.Parse("""{"id":3,"device":{"online":"true"}}""");
        var b = SessionRequestInfo.FromJson(bare.RootElement)!;
        Assert.Equal(("help", "open", false, 0), (b.Kind, b.Status, b.DeviceOnline, b.AgeMinutes));

        // A non-numeric id, a missing id and a non-object entry each yield null, not an exception.
        using var bad = JsonDocument.Parse("""[{"id":"x"},{"kind":"help"},1]""");
        Assert.All(bad.RootElement.EnumerateArray(), e => Assert.Null(SessionRequestInfo.FromJson(e)));
    }
}
