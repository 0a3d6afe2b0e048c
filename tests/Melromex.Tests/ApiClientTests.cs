using Melromex.Shared;

namespace Melromex.Tests;

/// <summary>SupportApiClient's jobs against the API stand-in.</summary>
public class ApiClientTests
{
    /// <summary>
    /// The caller owns the returned server and must dispose it.
    /// </summary>
    static async Task<(StandIn.StandIn Server, SupportApiClient Api)> SignedIn(string email = Servers.Rina, string password = Servers.RinaPassword)
    {
        var server = await Servers.StartAsync();
        var api = new SupportApiClient(server.HttpUrl);
        Assert.NotNull(await api.LoginAsync(email, password));
        return (server, api);
    }

    [Fact]
    public async Task SignInGivesTheStaffAndAWrongPasswordIsRefused()
    {
        await using var server = await Servers.StartAsync();
        var api = new SupportApiClient(server.HttpUrl);
        Assert.Null(await api.LoginAsync(Servers.Rina, "wrong"));
        Assert.Null(api.Token);
        var staff = await api.LoginAsync(Servers.Rina, Servers.RinaPassword);
        // An account with no picture reports a null AvatarUrl.
        Assert.Equal(("Rina", "operator", null), (staff!.Name, staff.Role, staff.AvatarUrl));
        Assert.Equal(api.Token, staff.Token);
        // A trainer account signs in only when the caller allows any role.
        Assert.Null(await api.LoginAsync("sari@melromex.test", "sari-pass-1"));
        Assert.Equal("trainer", (await api.LoginAsync("sari@melromex.test", "sari-pass-1", allowAnyRole: true))!.Role);
    }

    [Fact]
    public async Task MeIsConfirmedUntilLogoutEndsIt()
    {
        var (server, api) = await SignedIn();
        await using var _ = server;
        var me = await api.MeAsync();
        Assert.Equal(SessionCheck.Confirmed, me.Check);
        Assert.Equal(("Rina", Servers.Rina), (me.Staff!.Name, me.Email));
        Assert.True(await api.LogoutAsync());
        Assert.Equal(SessionCheck.Ended, (await api.MeAsync()).Check);
    }

    [Fact]
    public async Task NothingListeningIsUnreachable()
    {
        var server = await Servers.StartAsync();
        var url = server.HttpUrl;
        await server.DisposeAsync();
        // Disposing the server closes its port, so the check reaches no listener. This is reported
        // as Unreachable, unlike a refused token, which is reported as Ended.
        Assert.Equal(SessionCheck.Unreachable, (await new SupportApiClient(url) { Token = "t" }.MeAsync()).Check);
    }

    [Fact]
    public async Task ChangePasswordRefusesAWrongCurrentOne()
    {
        var (server, api) = await SignedIn();
        await using var _ = server;
        Assert.Equal("Current password is incorrect", await api.ChangePasswordAsync("nope", "brand-new-pass"));
        Assert.Null(await api.ChangePasswordAsync(Servers.RinaPassword, "brand-new-pass"));
        // After the change, the old password no longer signs in.
        Assert.Null(await new SupportApiClient(server.HttpUrl).LoginAsync(Servers.Rina, Servers.RinaPassword));
        Assert.NotNull(await new SupportApiClient(server.HttpUrl).LoginAsync(Servers.Rina, "brand-new-pass"));
    }

    [Fact]
    public async Task AvatarIsSetFetchedAndRemoved()
    {
        var (server, api) = await SignedIn();
        await using var _ = server;
        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 0, 16, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 1, 1, 0xFF, 0xD9];
        Assert.Null(await api.SetAvatarAsync([1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13]));
        var url = await api.SetAvatarAsync(jpeg);
        Assert.NotNull(url);
        Assert.Equal(jpeg, await api.AvatarAsync(url!));
        Assert.Equal(url, (await api.MeAsync()).Staff!.AvatarUrl);
        Assert.True(await api.RemoveAvatarAsync());
        // After removal the avatar URL answers with no content, which gives an empty array, not
        // null.
        Assert.Empty((await api.AvatarAsync(url!))!);
        Assert.Null((await api.MeAsync()).Staff!.AvatarUrl);
    }

    [Fact]
    public async Task SavedHostIsSavedListedAndDeleted()
    {
        var (server, api) = await SignedIn();
        await using var _ = server;
        Assert.Empty((await api.SavedHostsAsync())!);
        Assert.True(await api.SaveHostAsync(new SavedHost("123456789", "Kasir", "sealed")));
        // A null secret is stored and listed back as null.
        Assert.True(await api.SaveHostAsync(new SavedHost("222333444", "Gudang", null)));
        var hosts = await api.SavedHostsAsync();
        Assert.Equal(new[] { new SavedHost("123456789", "Kasir", "sealed"), new SavedHost("222333444", "Gudang", null) }, hosts);
        Assert.True(await api.DeleteHostAsync("123456789"));
        // A second delete of the same host finds nothing and gives false.
        Assert.False(await api.DeleteHostAsync("123456789"));
        Assert.Equal("222333444", Assert.Single((await api.SavedHostsAsync())!).HostId);
        // Another account's book is its own.
        var budi = new SupportApiClient(server.HttpUrl);
        await budi.LoginAsync(Servers.Budi, Servers.BudiPassword);
        Assert.Empty((await budi.SavedHostsAsync())!);
    }

    [Fact]
    public async Task DevicesAreListedWithClientAndOwner()
    {
        var (server, api) = await SignedIn();
        await using var _ = server;
        var devices = await api.ListDevicesAsync();
        Assert.Equal(3, devices.Count);
        var kasir = devices.Single(d => d.Id == 7);
        Assert.Equal(("KASIR-1", true, "Toko Maju", "active", "Windows 11", false), (kasir.Name, kasir.Online, kasir.ClientName, kasir.SubscriptionStatus, kasir.Os, kasir.Personal));
        // LastSeenAt is in Unix milliseconds and must lie within the last minute.
        Assert.InRange(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - kasir.LastSeenAt!.Value, 0, 60_000);
        var laptop = devices.Single(d => d.Id == 9);
        Assert.Equal((true, "Dewi"), (laptop.Personal, laptop.OwnerName));
        await api.LogoutAsync();
        // Once the token is ended, listing throws instead of returning an empty list.
        await Assert.ThrowsAsync<HttpRequestException>(() => api.ListDevicesAsync());
    }

    [Fact]
    public async Task SessionIsGrantedForAnOnlineDeviceOnly()
    {
        var (server, api) = await SignedIn();
        await using var _ = server;
        var grant = await api.RequestSessionAsync(7);
        Assert.Equal(7, grant!.DeviceId);
        Assert.False(string.IsNullOrEmpty(grant.SessionToken));
        Assert.StartsWith("ws://127.0.0.1:", grant.RelayUrl);
        // Device 8 is refused as offline and device 99 as unknown; both give null.
        Assert.Null(await api.RequestSessionAsync(8));
        Assert.Null(await api.RequestSessionAsync(99));
    }

    [Fact]
    public async Task RequestsAreListedClaimedRefusedWhenHeldAndClosed()
    {
        var (server, rina) = await SignedIn();
        await using var _ = server;
        var list = await rina.ListSessionRequestsAsync();
        Assert.Equal(new long[] { 1, 2, 3 }, list.Select(r => r.Id));

        var claim = await rina.ClaimSessionRequestAsync(2);
        Assert.True(claim.Ok);
        // The host id comes from the request or, failing that, its device.
        Assert.Equal(("claimed", "Rina", "987654321"), (claim.Request!.Status, claim.Request.ClaimedBy, claim.Request.HostId));
        // A join token is issued only when the claimed request has a host id.
        Assert.False(string.IsNullOrEmpty(claim.JoinToken));

        var budi = new SupportApiClient(server.HttpUrl);
        await budi.LoginAsync(Servers.Budi, Servers.BudiPassword);
        var held = await budi.ClaimSessionRequestAsync(2);
        Assert.Equal((false, "already claimed", "Rina"), (held.Ok, held.Error, held.ClaimedBy));
        // Budi cannot close a request that Rina holds.
        Assert.Equal("this request is another operator's", await budi.CloseSessionRequestAsync(2));
        // Force takes over a claim held by another operator.
        Assert.True((await budi.ClaimSessionRequestAsync(2, force: true)).Ok);

        Assert.Null(await budi.CloseSessionRequestAsync(2, "done"));
        // The default listing leaves out closed requests.
        Assert.DoesNotContain(await rina.ListSessionRequestsAsync(), r => r.Id == 2);
        Assert.Equal("closed", Assert.Single(await rina.ListSessionRequestsAsync("closed")).Status);
        Assert.Equal("request is closed", (await rina.ClaimSessionRequestAsync(2)).Error);
        Assert.Equal("no such request", (await rina.ClaimSessionRequestAsync(42)).Error);
    }

    [Fact]
    public async Task DeviceIsEnrolledAndABadTokenRefused()
    {
        var (server, api) = await SignedIn();
        await using var _ = server;
        var anonymous = new SupportApiClient(server.HttpUrl);
        Assert.Null(await anonymous.EnrollAsync("not-a-token", "PC-X"));
        var enrolled = await anonymous.EnrollAsync("enrol-toko-maju", "KASIR-3", "Windows 11");
        // The enrol token belongs to client 1, so the new device joins that client.
        Assert.Equal(1, enrolled!.ClientId);
        Assert.NotEmpty(enrolled.DeviceSecret);
        var device = (await api.ListDevicesAsync()).Single(d => d.Id == enrolled.DeviceId);
        // A newly enrolled device is listed as offline.
        Assert.Equal(("KASIR-3", "Toko Maju", false), (device.Name, device.ClientName, device.Online));
    }
}
