using Bravebex.Contracts;
using Qs.Client;

namespace Bravebex.Tests;

public class AccountTests(StandIn coordinator) : IClassFixture<StandIn>
{
    [Fact]
    public async Task RegisterThenSignInAndRestoreTheSavedSession()
    {
        // The same folder goes to both engines in this test, so the second one finds the session
        // that the first saved there.
        var folder = Directory.CreateTempSubdirectory("bravebex").FullName;
        var first = await coordinator.UserAsync(folder);
        Assert.True(first.IsAuthenticated && first.IsConnected);
        var name = first.State.UserName;
        // Logging out drops the saved session, and logging in again saves a new one, which the
        // engine reopened below relies on.
        await first.LogoutAsync();
        Assert.False(first.HasSavedSession);
        await first.LoginAsync(coordinator.Url, name, StandIn.Password);
        await first.DisposeAsync();

        // A fresh engine over the saved folder has the session on disk but is not signed in until
        // the session is restored.
        await using var again = StandIn.Engine(folder);
        Assert.True(again.HasSavedSession);
        Assert.False(again.IsAuthenticated);
        // A coordinator that cannot be reached at start keeps the session; changing to another address restores it there.
        var saved = again.State.ServerUrl; again.State.ServerUrl = "http://127.0.0.1:1";
        Assert.Equal("CoordinatorUnavailable", ClientEngine.Code(await Assert.ThrowsAnyAsync<Exception>(() => again.RestoreSessionAsync())));
        // Switching back to the saved address both changes the coordinator and restores the
        // session, which is why IsAuthenticated holds without another login.
        await again.ChangeCoordinatorAsync(saved);
        Assert.True(again.IsAuthenticated);
        Assert.Equal(name, (await again.GetAccountProfileAsync()).UserName);
    }

    [Fact]
    public async Task RefusalsCarryTheirCodes()
    {
        await using var user = await coordinator.UserAsync();
        await using var other = StandIn.Engine();
        // Expects the call to throw any exception and returns the code read from it.
        async Task<string> Code(Func<Task> call) => ClientEngine.Code(await Assert.ThrowsAnyAsync<Exception>(call));
        Assert.Equal("InvalidCredentials", await Code(() => other.LoginAsync(coordinator.Url, user.State.UserName, "wrong-password")));
        // The underscore makes this name invalid, matching the UserNameRules case "ab_c" in
        // LibraryTests.
        Assert.Equal("InvalidUserName", await Code(() => other.RegisterAsync(coordinator.Url, "no_way", StandIn.Password)));
        Assert.Equal("PasswordMismatch", await Code(() => other.RegisterAsync(coordinator.Url, "fine123", StandIn.Password, "other-pass", default)));
        // The upper-case form of an existing name counts as taken, so names are compared without
        // regard to case.
        Assert.Equal("UserNameTaken", await Code(() => other.RegisterAsync(coordinator.Url, user.State.UserName.ToUpperInvariant(), StandIn.Password)));
        Assert.Equal("InvalidCoordinatorUrl", await Code(() => other.LoginAsync("ftp://x", "abc", "p")));
        Assert.Equal("WrongPassword", await Code(() => user.ChangeAccountPasswordAsync("wrong-password", "new-secret", "new-secret")));
        // With the right password, a false confirmation flag still refuses the deletion.
        Assert.Equal("ConfirmationRequired", await Code(() => user.DeleteAccountAsync(StandIn.Password, false)));
        // None of the refused calls leaves the second engine signed in.
        Assert.False(other.IsAuthenticated);
    }

    [Fact]
    public async Task ChangePasswordThenDeleteTheAccount()
    {
        await using var user = await coordinator.UserAsync();
        var name = user.State.UserName;
        // Changing the password keeps the current session signed in, and the new password works
        // for a later login.
        await user.ChangeAccountPasswordAsync(StandIn.Password, "new-secret", "new-secret");
        Assert.True(user.IsAuthenticated);
        await user.LoginAsync(coordinator.Url, name, "new-secret");
        var box = Directory.CreateTempSubdirectory("bravebex").FullName;
        await user.PublishAsync(await user.SaveProjectAsync(new(Guid.NewGuid(), "Box", [new(box, "box", true)], ShareAudience.Everyone, SharePermission.Download, "keep", null, [], [])));
        await using var other = await coordinator.UserAsync();
        var id = user.State.Token!.UserId;
        // The project published to everyone shows up in the other user's browse list under its
        // owner's id.
        Assert.Contains(await other.BrowseAsync(), s => s.OwnerId == id);
        // Deleting with confirmation removes the published project for others, drops the saved
        // session and makes the old credentials fail.
        await user.DeleteAccountAsync("new-secret", true);
        Assert.DoesNotContain(await other.BrowseAsync(), s => s.OwnerId == id);
        Assert.False(user.HasSavedSession);
        Assert.Equal("InvalidCredentials", ClientEngine.Code(await Assert.ThrowsAsync<ClientException>(() => user.LoginAsync(coordinator.Url, name, "new-secret"))));
    }

    [Fact]
    public async Task PresenceIsSeenByAnotherAccount()
    {
        await using var one = await coordinator.UserAsync();
        await using var two = await coordinator.UserAsync();
        await one.SetPresenceAsync(UserPresence.Busy);
        Assert.Equal(UserPresence.Busy, (await two.ChatUserAsync(one.State.Token!.UserId)).Presence);
        await one.DisposeAsync();
        // The pause gives the coordinator time to register the closed connection before presence
        // is read again.
        await Task.Delay(300);
        Assert.Equal(UserPresence.Offline, (await two.ChatUserAsync(one.State.Token!.UserId)).Presence);
    }
}
