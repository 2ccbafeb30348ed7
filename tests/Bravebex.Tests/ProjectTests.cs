/*
 * Tests the project lifecycle against an in-process coordinator shared per class through the
 * StandIn fixture, with each test registering fresh accounts on their own ClientEngine.
 * PublishedAsync builds a temporary folder, saves it as a project with an excluded subfolder and
 * publishes it; another account then reads the project's entries, which is how audience,
 * passwords, browser links, access links and groups are checked. Each edit returns a new version
 * that the next edit must pass, or the coordinator answers ProjectVersionConflict. The last test
 * checks local path resolution and link form parsing without the coordinator.
 */
using Bravebex.Contracts;
using Qs.Client;

namespace Bravebex.Tests;

public class ProjectTests(StandIn coordinator) : IClassFixture<StandIn>
{
    /// <summary>
    /// Awaits call, requires it to throw any exception and returns the code ClientEngine.Code reads
    /// from it, so refusals can be compared as plain strings.
    /// </summary>
    static async Task<string> Code(Func<Task> call) => ClientEngine.Code(await Assert.ThrowsAnyAsync<Exception>(call));

    // A project of a folder (with "docs/secret" excluded) and a file, saved and published.
    static async Task<(LocalProject Project, string Folder)> PublishedAsync(ClientEngine owner, ShareAudience audience = ShareAudience.Everyone)
    {
        // The folder holds docs/a.txt, docs/secret/s.txt and note.txt; docs/secret is saved as
        // excluded, so other accounts later see only docs, docs/a.txt and note.txt.
        var folder = Directory.CreateTempSubdirectory("bravebex").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "docs", "secret"));
        File.WriteAllText(Path.Combine(folder, "docs", "a.txt"), "alpha");
        File.WriteAllText(Path.Combine(folder, "docs", "secret", "s.txt"), "hidden");
        File.WriteAllText(Path.Combine(folder, "note.txt"), "note");
        // Each LocalFiles.Root call receives the list built so far, so the second root is made
        // knowing the first.
        var roots = new List<LocalRoot>(); roots.Add(LocalFiles.Root(Path.Combine(folder, "docs"), roots)); roots.Add(LocalFiles.Root(Path.Combine(folder, "note.txt"), roots));
        // The name is saved with surrounding spaces, and password mode "keep" is passed with a
        // null password.
        var project = await owner.SaveProjectAsync(new(Guid.NewGuid(), " Work ", roots, audience, SharePermission.Download, "keep", null, [], ["docs/secret"]));
        // A token that is already cancelled must abort publishing and leave the project
        // unpublished.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => owner.PublishAsync(project, null, new CancellationToken(true)));
        Assert.False(owner.Snapshot().Projects.Single().Published);
        // Both added paths lie inside the existing roots, so the project still has exactly 2 roots
        // afterwards.
        await owner.AddProjectPathsAsync(project.Id, [Path.Combine(folder, "docs", "a.txt"), Path.Combine(folder, "note.txt")]);
        Assert.Equal(2, owner.Snapshot().Projects.Single().Roots.Count);
        var stages = new List<string>();
        await owner.PublishAsync(project, new Progress(p => stages.Add(p.StageKey)), default);
        // Progress may report a stage many times; Distinct keeps first appearances in order, so
        // preparing must come before publishing.
        Assert.Equal(["ProjectPreparing", "ProjectPublishing"], stages.Distinct());
        return (owner.Snapshot().Projects.Single(p => p.Id == project.Id), folder);
    }

    [Fact]
    public async Task PublishedProjectIsListedByAnotherAccountThenNewFilesThenUnpublish()
    {
        await using var owner = await coordinator.UserAsync();
        await using var other = await coordinator.UserAsync();
        var (project, folder) = await PublishedAsync(owner);
        Assert.True(project.Published);
        var entries = await other.EntriesAsync(project.Id);
        // Relative paths start with the root's name ("docs") and use forward slashes; the excluded
        // docs/secret subtree is absent.
        Assert.Equal(["docs", "docs/a.txt", "note.txt"], entries.Select(e => e.RelativePath).Order());
        // Entry hashes are lowercase hex SHA-256 of the file bytes, so the entry for "alpha"
        // equals the hash of those five UTF-8 bytes.
        Assert.Equal(Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData("alpha"u8)), entries.Single(e => e.RelativePath == "docs/a.txt").Sha256);

        Assert.Empty(owner.PendingProjectAdditions());
        File.WriteAllText(Path.Combine(folder, "docs", "b.txt"), "bravo");
        File.WriteAllText(Path.Combine(folder, "docs", "c.txt"), "charlie");
        // Two new files in a published root form one pending batch; resolving it with only b.txt
        // publishes b.txt, adds c.txt to ExcludedPaths and clears the batch.
        var batch = Assert.Single(owner.PendingProjectAdditions());
        Assert.Equal(["docs/b.txt", "docs/c.txt"], batch.Entries.Select(e => e.RelativePath).Order());
        await owner.ResolveProjectAdditionsAsync(batch.Id, ["docs/b.txt"]);
        Assert.Equal(["docs", "docs/a.txt", "docs/b.txt", "note.txt"], (await other.EntriesAsync(project.Id)).Select(e => e.RelativePath).Order());
        Assert.Empty(owner.PendingProjectAdditions());
        Assert.Contains("docs/c.txt", owner.Snapshot().Projects.Single().ExcludedPaths);

        await owner.UnpublishAsync(project.Id);
        Assert.False(owner.Snapshot().Projects.Single().Published);
        // Once unpublished, the project is reported to other accounts as not found.
        Assert.Equal("ProjectNotFound", await Code(() => other.EntriesAsync(project.Id)));
        // An edit of the unpublished project holds through a later change on the coordinator.
        var local = owner.Snapshot().Projects.Single();
        // The edit is saved while the project is unpublished, then a browser link is set with the
        // current local version; the name and the password requirement must still hold afterwards.
        await owner.SaveProjectAsync(new(project.Id, "Edited", local.Roots, local.Audience, local.PublicPermissions, "set", "pass-word", local.Grants, local.ExcludedPaths));
        await owner.SetBrowserLinkAsync(project.Id, owner.Snapshot().Projects.Single().Version, true);
        Assert.Equal(("Edited", true), (owner.Snapshot().Projects.Single().Name, owner.Snapshot().Projects.Single().RequiresPassword));
        // Deleting removes the project from the local snapshot and from the account's owned
        // projects on the coordinator.
        await owner.DeleteProjectsAsync([project.Id]);
        Assert.Empty(owner.Snapshot().Projects);
        Assert.Empty(await owner.OwnedProjectsAsync());
    }

    [Fact]
    public async Task PasswordBrowserLinkAndStaleEditRefused()
    {
        var data = Directory.CreateTempSubdirectory("bravebex").FullName;
        // The owner uses a known data directory so a later engine can restore the same local
        // state; it is disposed by hand further down instead of through await using.
        var owner = await coordinator.UserAsync(data);
        await using var other = await coordinator.UserAsync();
        var (project, _) = await PublishedAsync(owner);
        // Mode "set" with a password makes the published project require it: no password, a wrong
        // one and the right one each give a different outcome.
        await owner.SaveProjectAsync(new(project.Id, project.Name, project.Roots, project.Audience, project.PublicPermissions, "set", "pass-word", project.Grants, project.ExcludedPaths));
        Assert.Equal("ProjectPasswordRequired", await Code(() => other.EntriesAsync(project.Id)));
        Assert.Equal("WrongProjectPassword", await Code(() => other.EntriesAsync(project.Id, "nope")));
        Assert.NotEmpty(await other.EntriesAsync(project.Id, "pass-word"));

        project = owner.Snapshot().Projects.Single();
        var on = await owner.SetBrowserLinkAsync(project.Id, project.Version, true);
        Assert.NotNull(on.BrowserLinkId);
        Assert.Equal(on.BrowserLinkId, owner.Snapshot().Projects.Single().BrowserLinkId);
        // The version read before the link was enabled is stale, because enabling the link
        // returned a newer version in on.Version.
        Assert.Equal("ProjectVersionConflict", await Code(() => owner.SetBrowserLinkAsync(project.Id, project.Version, false)));
        var off = await owner.SetBrowserLinkAsync(project.Id, on.Version, false);
        Assert.Null(off.BrowserLinkId);

        // SelectedUsers with no grants and mode "clear" removes the password and hides the project
        // from the other account.
        var edit = new UpdateProjectSettings(off.Version, "Renamed", ShareAudience.SelectedUsers, SharePermission.None, true, "clear", null, [], []);
        Assert.Equal("ProjectVersionConflict", await Code(() => owner.UpdateAccountProjectAsync(project.Id, edit with { Version = on.Version })));
        var saved = await owner.UpdateAccountProjectAsync(project.Id, edit);
        Assert.False(saved.RequiresPassword);
        Assert.Equal("Renamed", owner.Snapshot().Projects.Single().Name);
        Assert.Equal("ProjectNotFound", await Code(() => other.EntriesAsync(project.Id)));
        // The other account can neither list nor unpublish; only the owner may unpublish.
        Assert.Equal("NotProjectOwner", await Code(() => other.UnpublishAsync(project.Id)));

        // An edit made from another device while this one is away holds when this one comes back and publishes.
        await owner.DisposeAsync();
        await using var second = StandIn.Engine();
        await second.LoginAsync(coordinator.Url, owner.State.UserName, StandIn.Password);
        await second.UpdateAccountProjectAsync(project.Id, new(saved.Version, "Private", ShareAudience.SelectedUsers, SharePermission.Download, true, "set", "pass-word", [], []));
        await using var back = StandIn.Engine(data);
        await back.RestoreSessionAsync();
        await back.PublishAsync(back.Snapshot().Projects.Single());
        var published = Assert.Single(await second.OwnedProjectsAsync());
        Assert.Equal(("Private", ShareAudience.SelectedUsers, true), (published.Name, published.Audience, published.RequiresPassword));
    }

    [Fact]
    public async Task AccessLinkAndGroupPermissionRoundTrip()
    {
        await using var owner = await coordinator.UserAsync();
        await using var other = await coordinator.UserAsync();
        var (project, _) = await PublishedAsync(owner, ShareAudience.SelectedUsers);
        Assert.Equal("ProjectNotFound", await Code(() => other.EntriesAsync(project.Id)));

        // The name is trimmed, "7" is the days value, "" the download limit, and "/docs/" is
        // stored as upload folder "docs"; the two flags grant Download and Upload.
        var link = await owner.CreateAccessLinkAsync(project.Id, SharingForms.Link(" Team ", true, true, "7", "", "/docs/"));
        var listed = Assert.Single(await owner.GetAccessLinksAsync(project.Id));
        Assert.Equal((link.Id, "Team", SharePermission.Download | SharePermission.Upload, true, "docs"), (listed.Id, listed.Name, listed.Permissions, listed.IsEnabled, listed.UploadFolder));
        await owner.RevokeAccessLinkAsync(project.Id, link.Id);
        Assert.Empty(await owner.GetAccessLinksAsync(project.Id));

        var group = await owner.CreateAccessGroupAsync("Friends");
        // Group names are unique regardless of letter case.
        Assert.Equal("GroupNameTaken", await Code(() => owner.CreateAccessGroupAsync("friends")));
        Assert.Equal("UserNotFound", await Code(() => owner.AddAccessGroupMemberAsync(group.Id, "nobody0000")));
        Assert.Equal([new(other.State.Token!.UserId, other.State.UserName)], (await owner.AddAccessGroupMemberAsync(group.Id, other.State.UserName)).Members);
        // Attaching the group gives its member a grant marked FromGroup, so the other account can
        // list entries until it is removed from the group.
        var settings = await owner.SetProjectGroupsAsync(project.Id, new(project.Version, [new(group.Id, SharePermission.Download)]));
        Assert.Equal(SharePermission.Download, Assert.Single(settings.Groups).Permissions);
        Assert.True(Assert.Single(settings.Grants).FromGroup);
        Assert.NotEmpty(await other.EntriesAsync(project.Id));
        await owner.RemoveAccessGroupMemberAsync(group.Id, other.State.Token!.UserId);
        Assert.Equal("ProjectNotFound", await Code(() => other.EntriesAsync(project.Id)));
        await owner.DeleteAccessGroupAsync(group.Id);
        Assert.Empty(await owner.GetAccessGroupsAsync());
    }

    [Fact]
    public void LocalFilesAndFormsRefuseUnsafeInput()
    {
        var folder = Directory.CreateTempSubdirectory("bravebex").FullName;
        var project = new LocalProject { Roots = [new(folder, "root", true)], ExcludedPaths = ["root/private"] };
        // A project path starts with a root's name, and the rest is joined onto that root's
        // folder.
        Assert.Equal(Path.Combine(folder, "a", "b.txt"), LocalFiles.Resolve(project, "root/a/b.txt"));
        // A ".." segment, a leading slash or a backslash is InvalidPath, an unknown root name is
        // PathOutsideProject, and anything under an excluded path is PathExcluded.
        foreach (var (path, code) in new[] { ("root/../x", "InvalidPath"), ("/root/a", "InvalidPath"), ("root\\a", "InvalidPath"), ("other/a", "PathOutsideProject"), ("root/private/a", "PathExcluded") })
            Assert.Equal(code, Assert.Throws<ClientException>(() => LocalFiles.Resolve(project, path)).Code);
        // A sibling whose name merely starts with the folder's name is not inside it, so the check
        // cannot be a plain string prefix test.
        Assert.False(LocalFiles.Within(folder + "x", folder));
        // Zero days and a non-numeric download limit are refused, and choosing neither download
        // nor upload gives ChooseLinkPermission.
        foreach (var (days, limit, code) in new[] { ("0", "", "InvalidLinkDays"), ("7", "x", "InvalidDownloadLimit") })
            Assert.Equal(code, Assert.Throws<ClientException>(() => SharingForms.Link("n", true, false, days, limit, "")).Code);
        Assert.Equal("ChooseLinkPermission", Assert.Throws<ClientException>(() => SharingForms.Link("n", false, false, "", "", "")).Code);
    }

    /// <summary>
    /// Calls the callback directly on every Report, so stages are recorded before PublishAsync
    /// returns.
    /// </summary>
    sealed class Progress(Action<ProjectPublicationProgress> report) : IProgress<ProjectPublicationProgress> { public void Report(ProjectPublicationProgress value) => report(value); }
}
