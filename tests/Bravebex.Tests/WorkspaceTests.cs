/*
 * Tests search, subscriptions with account statistics, and the account workspace of queued
 * commands and transfer history, all against the shared coordinator. PublishedAsync writes each
 * named file into a temporary "box" folder with its own name as content and publishes it for
 * Everyone with Download. Syncing, statistics and command delivery finish in the background, so
 * Until polls a condition and then asserts it.
 */
using Bravebex.Contracts;
using Qs.Client;

namespace Bravebex.Tests;

public class WorkspaceTests(StandIn coordinator) : IClassFixture<StandIn>
{
    static string Temp() => Directory.CreateTempSubdirectory("bravebex").FullName;
    /// <summary>
    /// Tries up to 400 times, 25 ms apart, then checks once more inside Assert.True so a timeout
    /// fails the test.
    /// </summary>
    static async Task Until(Func<Task<bool>> done) { for (var i = 0; i < 400 && !await done(); i++) await Task.Delay(25); Assert.True(await done()); }

    /// <summary>The owner publishes folder "box" with these files; returns the project and the folder.</summary>
    static async Task<(LocalProject Project, string Box)> PublishedAsync(ClientEngine owner, params string[] files)
    {
        var box = Path.Combine(Temp(), "box");
        Directory.CreateDirectory(box);
        // Each file's content is its own name, so "a.txt" holds 5 bytes; the statistics below rely
        // on that.
        foreach (var file in files) File.WriteAllText(Path.Combine(box, file), file);
        var project = await owner.SaveProjectAsync(new(Guid.NewGuid(), "Box", [new(box, "box", true)], ShareAudience.Everyone, SharePermission.Download, "keep", null, [], []));
        await owner.PublishAsync(project);
        return (project, box);
    }

    [Fact]
    public async Task SearchByOwnerAndByFileNameWithPaging()
    {
        await using var owner = await coordinator.UserAsync();
        await using var other = await coordinator.UserAsync();
        // Publishes 55 files f00.txt to f54.txt plus Notes.md.
        await PublishedAsync(owner, [.. Enumerable.Range(0, 55).Select(i => $"f{i:00}.txt"), "Notes.md"]);
        var first = await other.SearchAsync(owner.State.UserName, "*.TXT", 1);
        // The "*.TXT" pattern matches case-insensitively, and page 1 holds 50 of the 55 hits.
        Assert.Equal((1, 50, 55, 50), (first.Page, first.PageSize, first.Total, first.Items.Count));
        // The owner name matches in upper case; page 9 is past the two pages, so the last page (2)
        // comes back, ending with f54.txt.
        var last = await other.SearchAsync(owner.State.UserName.ToUpperInvariant(), "f??.txt", 9);
        Assert.Equal((2, "box/f54.txt"), (last.Page, last.Items[^1].Entry.RelativePath));
        Assert.Equal(owner.State.UserName, last.Items[0].Project.OwnerName);
        // Without an owner, "note" matches Notes.md by part of its name, ignoring case.
        Assert.Equal("box/Notes.md", Assert.Single((await other.SearchAsync(null, "note", 1)).Items, h => h.Project.OwnerId == owner.State.Token!.UserId).Entry.RelativePath);
        // 57 is the 55 text files, Notes.md and the box folder entry.
        Assert.Equal(57, (await other.SearchPublicFilesAsync(owner.State.UserName, "")).Count);
        Assert.Empty(await other.SearchPublicFilesAsync(owner.State.UserName, "*.doc"));
        // The owner's own projects are not counted in its own search.
        Assert.Equal(0, (await owner.SearchAsync(owner.State.UserName, null, 1)).Total);
    }

    [Fact]
    public async Task SubscribedFolderGetsAFileTheOwnerPublishesAndStatisticsCountTheTransfers()
    {
        await using var owner = await coordinator.UserAsync();
        var data = Temp();
        var other = await coordinator.UserAsync(data);
        var (project, box) = await PublishedAsync(owner, "a.txt");
        var share = (await other.BrowseAsync()).Single(s => s.Id == project.Id);
        TrackedProject Row() => Assert.Single(other.Snapshot().TrackedProjects);

        Assert.Single(await other.QueueDownloadAsync(share, "box/a.txt", Temp()));
        await Until(() => Task.FromResult(other.Snapshot().TrackedProjects.Count == 1));
        // Downloading a single file tracks the project with no directory, and subscribing is
        // refused until the whole project has been downloaded.
        Assert.Equal(("", false, "Box", owner.State.UserName), (Row().Directory, Row().CanSubscribe, Row().Project.Name, Row().Project.OwnerName));
        Assert.Equal("SubscriptionNeedsAllFiles", ClientEngine.Code(await Assert.ThrowsAsync<ClientException>(() => other.SetProjectSubscriptionAsync(project.Id, true))));

        var target = Temp();
        // A null path downloads the whole project into target/Box, named after the project, after
        // which CanSubscribe turns true.
        await other.QueueDownloadAsync(share, null, target);
        await Until(() => Task.FromResult(Row().CanSubscribe));
        Assert.Equal(Path.Combine(target, "Box"), Row().Directory);
        await other.SetProjectSubscriptionAsync(project.Id, true);
        File.WriteAllText(Path.Combine(box, "b.txt"), "bravo");
        await owner.ResolveProjectAdditionsAsync(Assert.Single(owner.PendingProjectAdditions()).Id, ["box/b.txt"]);
        // Files arrive under the project's folder and then the root's name: target/Box/box/b.txt.
        var arrived = Path.Combine(target, "Box", "box", "b.txt");
        await Until(() => Task.FromResult(File.Exists(arrived)));
        Assert.Equal("bravo", File.ReadAllText(arrived));
        Assert.True(Row().IsSubscribed);

        // Three successful transfers of 5 bytes each (a.txt alone, a.txt in the full download,
        // then b.txt) make 15 bytes sent; a.txt and b.txt are the 2 shared files of 10 bytes.
        await Until(async () => (await owner.GetAccountProfileAsync()) is { SuccessfulTransfers: 3, BytesSent: 15, BytesReceived: 0, PublishedProjectCount: 1, SharedFileCount: 2, SharedBytes: 10 });
        var received = await other.GetAccountProfileAsync();
        Assert.Equal((15L, 0L, 3), (received.BytesReceived, received.BytesSent, received.RecentSuccessfulTransfers));

        // What is published while the subscriber is away arrives when it connects again.
        await other.DisposeAsync();
        File.WriteAllText(Path.Combine(box, "c.txt"), "charlie");
        await owner.ResolveProjectAdditionsAsync(Assert.Single(owner.PendingProjectAdditions()).Id, ["box/c.txt"]);
        // A new engine over the same data directory picks up c.txt, published while the subscriber
        // was away.
        other = StandIn.Engine(data);
        await other.RestoreSessionAsync();
        await Until(() => Task.FromResult(File.Exists(Path.Combine(target, "Box", "box", "c.txt"))));

        await owner.UnpublishAsync(project.Id);
        // After unpublishing, the tracked row is marked Deleted with ProjectNotFound, and closing
        // it marks it Closed.
        await Until(() => Task.FromResult(Row() is { Deleted: true, ErrorCode: "ProjectNotFound" }));
        await other.CloseTrackedProjectAsync(project.Id);
        Assert.True(Row().Closed);
        await other.DisposeAsync();
    }

    [Fact]
    public async Task AccountFileDeleteWaitsForTheDeviceAndHistoryPages()
    {
        var folder = Temp();
        var owner = await coordinator.UserAsync(folder);
        var (project, box) = await PublishedAsync(owner, "a.txt");
        var name = owner.State.UserName;
        // The owner's device goes offline, and a second device logs in with the same account.
        await owner.DisposeAsync();
        await using var second = StandIn.Engine();
        await second.LoginAsync(coordinator.Url, name, StandIn.Password);
        Assert.Equal(["box", "box/a.txt"], (await second.GetAccountFilesAsync(project.Id, 1)).Items.Select(e => e.RelativePath).Order());

        // Ten deletes of missing files and one of a.txt queue 11 commands for the offline device;
        // at ten per page that is 2 pages, with no history yet.
        for (var i = 0; i < 10; i++) await second.DeleteAccountFileAsync(project.Id, $"box/none{i}");
        await second.DeleteAccountFileAsync(project.Id, "box/a.txt");
        var page = await second.GetAccountWorkspaceAsync(1);
        Assert.Equal((1, 2, 10, 0), (page.Page, page.TotalPages, page.Commands.Count, page.History.Count));
        // The project counts one file and 11 active transfers.
        Assert.Equal(("Delete", 1, 11), (page.Commands[0].Action, page.Projects.Single().FileCount, page.Projects.Single().ActiveTransfers));
        var commands = page.Commands.Concat((await second.GetAccountWorkspaceAsync(2)).Commands).ToList();
        // Cancelling the ten other commands moves them into history as Failed with Cancelled,
        // leaving one page with only the a.txt command.
        foreach (var command in commands.Where(c => c.RelativePath != "box/a.txt")) await second.CancelAccountTransferAsync(command.Id);
        page = await second.GetAccountWorkspaceAsync(1);
        Assert.Equal((1, "box/a.txt", 10), (page.TotalPages, Assert.Single(page.Commands).RelativePath, page.History.Count));
        Assert.All(page.History, t => Assert.Equal((TransferState.Failed, "Cancelled"), (t.State, t.ErrorCode)));

        await using var again = StandIn.Engine(folder);
        await again.RestoreSessionAsync();
        // Restoring the owner's session runs the queued delete; the workspace then has no commands
        // and 11 history rows over 2 pages.
        await Until(() => Task.FromResult(!File.Exists(Path.Combine(box, "a.txt"))));
        await Until(async () => (await second.GetAccountWorkspaceAsync(1)) is { Commands.Count: 0, TotalPages: 2 });
        // Page 99 comes back as the last page, 2, holding only the oldest entry none0; page 1
        // starts with the succeeded a.txt delete.
        page = await second.GetAccountWorkspaceAsync(99);
        Assert.Equal((2, 2), (page.Page, page.TotalPages));
        Assert.Equal("none0", Assert.Single(page.History).FileName);
        var latest = (await second.GetAccountWorkspaceAsync(1)).History[0];
        Assert.Equal((TransferState.Succeeded, "a.txt"), (latest.State, latest.FileName));
        // The account file listing now holds only the root folder.
        Assert.Equal(["box"], (await second.GetAccountFilesAsync(project.Id, 1)).Items.Select(e => e.RelativePath));
    }
}
