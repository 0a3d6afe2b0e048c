using Melromex.Controller;
using Melromex.Shared;

namespace Melromex.Tests;

/// <summary>The operator's session as the program joins it, against the API stand-in.</summary>
public class OperatorStateTests
{
    /// <summary>
    /// The in-memory host book and session store keep tests off disk. Passing one store to two
    /// installs models a second install that shares it.
    /// </summary>
    static OperatorState Install(StandIn.StandIn server, SessionStore? session = null) =>
        new(new ControllerSettings { ApiBase = server.HttpUrl }, HostBook.InMemory(), session ?? SessionStore.InMemory());

    static async Task<OperatorState> SignedIn(StandIn.StandIn server, string email = Servers.Rina, string password = Servers.RinaPassword)
    {
        var state = Install(server);
        // SignInAsync gives null on success and a message on failure.
        Assert.Null(await state.SignInAsync(email, password));
        await state.LoadAccountAsync();
        return state;
    }

    [Fact]
    public async Task SignInKeepsTheSessionAndAWrongPasswordIsRefused()
    {
        await using var server = await Servers.StartAsync();
        var state = Install(server);
        Assert.Equal("Sign-in failed: wrong email or password.", await state.SignInAsync(Servers.Rina, "wrong"));
        Assert.False(state.SignedIn);
        Assert.Null(await state.SignInAsync(Servers.Rina, Servers.RinaPassword));
        Assert.Equal(("Rina", Servers.Rina), (state.DisplayName, state.Email));
        var stored = state.Session.Read()!;
        Assert.Equal(state.Api!.Token, stored.Token);
        // The stored key is derived from the email and password, so it changes with the password.
        Assert.Equal(AccountCipher.DeriveKey(Servers.Rina, Servers.RinaPassword), stored.KeyBytes());
    }

    [Fact]
    public async Task SecondInstallResumesAndOneWhoseTokenEndedIsSignedOut()
    {
        await using var server = await Servers.StartAsync();
        var store = SessionStore.InMemory();
        Assert.Null(await Install(server, store).SignInAsync(Servers.Rina, Servers.RinaPassword));

        var resumed = Install(server, store);
        // Start is true only while a stored session exists.
        Assert.True(resumed.Start());
        await resumed.ResumeAsync();
        Assert.True(resumed.SignedIn);
        Assert.Equal("operator", resumed.Staff!.Role);

        var ended = Install(server, store);
        Assert.True(ended.Start());
        // Ending the token on the server first makes the resume find it ended and clear the store.
        await new SupportApiClient(server.HttpUrl) { Token = store.Read()!.Token }.LogoutAsync();
        await ended.ResumeAsync();
        Assert.False(ended.SignedIn);
        Assert.Equal(OperatorState.SessionEndedNote, ended.SignInNote);
        Assert.Null(store.Read());
        // With the store cleared, a later install has nothing to start from.
        Assert.False(Install(server, store).Start());
    }

    [Fact]
    public async Task SignOutDropsTheServersTokenAndTheSyncedHosts()
    {
        await using var server = await Servers.StartAsync();
        var state = await SignedIn(server);
        await state.HostConnectedAsync("123 456 789", "kasir-host", "Kasir");
        // Connecting to a host saves it and syncs it to the account.
        Assert.True(Assert.Single(state.Hosts.Saved).Synced);
        var token = state.Api!.Token;

        await state.SignOutAsync();
        Assert.Empty(state.Hosts.Saved);
        // Sign-out must also end the token on the server, not only forget it locally.
        Assert.Equal(SessionCheck.Ended, (await new SupportApiClient(server.HttpUrl) { Token = token }.MeAsync()).Check);
    }

    [Fact]
    public async Task SavedHostTravelsWithTheAccountAndForgettingRemovesItFromBoth()
    {
        await using var server = await Servers.StartAsync();
        var first = await SignedIn(server);
        // Ids with dashes or spaces are found under their digits alone.
        await first.HostConnectedAsync("123-456-789", "kasir-host", "Kasir");
        var second = await SignedIn(server);
        var there = second.Hosts.Find("123456789")!;
        Assert.Equal(("Kasir", true), (there.Name, there.Synced));
        // The second install can read the host password saved by the first, because it is kept
        // with the account.
        Assert.Equal("kasir-host", OperatorState.SavedPassword(there));

        Assert.Null(await first.ForgetHostAsync(first.Hosts.Find("123456789")!));
        Assert.Null(first.Hosts.Find("123456789"));
        // The server no longer has it, so the second install's delete is refused and it stays.
        var refusal = await second.ForgetHostAsync(there);
        Assert.StartsWith("Could not remove Kasir", refusal);
        Assert.NotNull(second.Hosts.Find("123456789"));
        await second.SyncHostsAsync();
        Assert.Null(second.Hosts.Find("123456789"));
    }

    [Fact]
    public async Task PictureIsSetAndRemoved()
    {
        await using var server = await Servers.StartAsync();
        var state = await SignedIn(server);
        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 0, 16, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 1, 1, 0xFF, 0xD9];
        // Three bytes are refused, and the avatar stays unset.
        Assert.False(await state.SetAvatarAsync([1, 2, 3]));
        Assert.Null(state.Avatar);
        Assert.True(await state.SetAvatarAsync(jpeg));
        Assert.Equal(jpeg, state.Avatar);
        Assert.NotNull(state.Staff!.AvatarUrl);
        Assert.True(await state.RemoveAvatarAsync());
        Assert.Null(state.Avatar);
        Assert.Null(state.Staff!.AvatarUrl);
    }

    [Fact]
    public async Task ChangePasswordRefusesAWrongOneAndReKeysTheSyncedHosts()
    {
        await using var server = await Servers.StartAsync();
        var state = await SignedIn(server);
        await state.HostConnectedAsync("123456789", "kasir-host", "Kasir");

        var wrong = await state.ChangePasswordAsync("nope", "brand-new-pass");
        // A refused change leaves the operator signed in.
        Assert.Equal((false, true, "Not changed: Current password is incorrect"), (wrong.Changed, wrong.SignedIn, wrong.Message));
        Assert.True(state.SignedIn);

        var done = await state.ChangePasswordAsync(Servers.RinaPassword, "brand-new-pass");
        Assert.Equal((true, true), (done.Changed, done.SignedIn));
        var fresh = await SignedIn(server, Servers.Rina, "brand-new-pass");
        // A fresh sign-in with the new password can still read the saved host password, so the
        // synced hosts were re-encrypted under the new key.
        Assert.Equal("kasir-host", OperatorState.SavedPassword(fresh.Hosts.Find("123456789")!));
    }

    [Fact]
    public async Task DeviceListFiltersSearchesSortsAndPages()
    {
        await using var server = await Servers.StartAsync();
        var state = await SignedIn(server);
        state.Devices = await state.Api!.ListDevicesAsync();
        string Names() => string.Join(",", state.VisibleDevices().Select(d => d.Name));

        state.Sort = SortMode.Name;
        Assert.Equal("GUDANG,KASIR-1,Laptop Dewi", Names());
        state.Sort = SortMode.Recent;
        Assert.Equal("KASIR-1,Laptop Dewi,GUDANG", Names());
        state.Sort = SortMode.Client;
        Assert.Equal("Laptop Dewi,GUDANG,KASIR-1", Names());
        state.Filter = 1;
        Assert.Equal("Laptop Dewi,KASIR-1", Names());
        state.Filter = 2;
        Assert.Equal("GUDANG", Names());
        state.Filter = 0;
        state.Search = "apotek";
        // "apotek" is not in the device name, so search also matches fields other than the name.
        Assert.Equal("Laptop Dewi", Names());
        state.Search = "";

        var enrol = new SupportApiClient(server.HttpUrl);
        for (int i = 1; i <= 7; i++) await enrol.EnrollAsync("enrol-toko-maju", $"PC-{i}");
        state.Devices = await state.Api!.ListDevicesAsync();
        // Seven enrolled devices plus the three seeded make ten, over two pages.
        Assert.Equal(2, state.PageCount);
        state.Page = 1;
        // The second page holds two devices, so a page holds eight.
        Assert.Equal(2, state.CurrentPage().Count);
        state.Search = "PC-";
        Assert.Equal(1, state.PageCount);
        Assert.Equal(7, state.CurrentPage().Count);
        // When the filtered list shrinks to one page, Page is pulled back to 0.
        Assert.Equal(0, state.Page);
    }
}
