/*
 * Tests downloads, uploads, remote deletes, pausing and commands for an offline owner between two
 * accounts on the shared coordinator. SharedAsync publishes a temporary "box" folder for one
 * account and returns the share as the other account sees it in Browse. Transfers run in the
 * background, so JobAsync polls the engine snapshot until a job reaches one of the wanted
 * statuses. RelayedAsync reads a transfer's record straight from the coordinator's HTTP API with
 * the account's bearer token, so tests can check the resume offset, attempt count and final state
 * the coordinator kept.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Bravebex.Contracts;
using Qs.Client;

namespace Bravebex.Tests;

public class TransferTests(StandIn coordinator) : IClassFixture<StandIn>
{
    static async Task<string> Code(Func<Task> call) => ClientEngine.Code(await Assert.ThrowsAnyAsync<Exception>(call));
    static string Temp() => Directory.CreateTempSubdirectory("bravebex").FullName;

    /// <summary>The owner publishes folder "box" (big.bin, sub/a.txt, and secret/ excluded); the other account finds it in Browse.</summary>
    static async Task<(ShareSummary Share, string Box)> SharedAsync(ClientEngine owner, ClientEngine other, SharePermission permissions, string? password = null)
    {
        var box = Path.Combine(Temp(), "box");
        Directory.CreateDirectory(Path.Combine(box, "sub")); Directory.CreateDirectory(Path.Combine(box, "secret"));
        File.WriteAllBytes(Path.Combine(box, "big.bin"), RandomNumberGenerator.GetBytes(1_000_000));
        File.WriteAllText(Path.Combine(box, "sub", "a.txt"), "alpha");
        File.WriteAllText(Path.Combine(box, "secret", "s.txt"), "hidden");
        // Password mode is "keep" without a password and "set" with one; box/secret is excluded
        // from the start.
        var project = await owner.SaveProjectAsync(new(Guid.NewGuid(), "Box", [new(box, "box", true)], ShareAudience.Everyone, permissions, password is null ? "keep" : "set", password, [], ["box/secret"]));
        await owner.PublishAsync(project);
        return ((await other.BrowseAsync()).Single(s => s.Id == project.Id), box);
    }

    static async Task<TransferJob> JobAsync(ClientEngine engine, Guid id, params string[] statuses)
    {
        // Polls up to 400 times with 25 ms between tries, about 10 seconds, then throws
        // TimeoutException; Single also requires the job to be present in every snapshot.
        for (var i = 0; i < 400; i++, await Task.Delay(25))
            if (engine.Snapshot().Jobs.Single(j => j.Id == id) is var job && statuses.Contains(job.Status)) return job;
        throw new TimeoutException();
    }

    /// <summary>
    /// Treats Succeeded, Failed and Cancelled as finished.
    /// </summary>
    static Task<TransferJob> DoneAsync(ClientEngine engine, Guid id) => JobAsync(engine, id, "Succeeded", "Failed", "Cancelled");

    Task<TransferResponse?> RelayedAsync(ClientEngine engine, Guid? id)
    {
        // Builds a new HttpClient on each call, authorized as the given engine's account, and
        // reads the JSON with web defaults.
        var http = new HttpClient { BaseAddress = new(coordinator.Url) };
        http.DefaultRequestHeaders.Authorization = new("Bearer", engine.State.Token!.AccessToken);
        return http.GetFromJsonAsync<TransferResponse>($"/api/transfers/{id}", JsonSerializerOptions.Web);
    }

    [Fact]
    public async Task DownloadAFileAndAFolderThenNameConflicts()
    {
        await using var owner = await coordinator.UserAsync();
        await using var other = await coordinator.UserAsync();
        var (share, box) = await SharedAsync(owner, other, SharePermission.Download);
        // A Download share is reported with List added, and it is online because the owner's
        // engine is running.
        Assert.Equal((SharePermission.Download | SharePermission.List, true, owner.State.UserName), (share.Permissions, share.IsOnline, share.OwnerName));
        var target = Temp();
        var file = Assert.Single(await other.QueueDownloadAsync(share, "box/big.bin", target));
        Assert.Equal("Succeeded", (await DoneAsync(other, file.Id)).Status);
        var bytes = File.ReadAllBytes(Path.Combine(target, "big.bin"));
        Assert.Equal(File.ReadAllBytes(Path.Combine(box, "big.bin")), bytes);
        // The job carries the file's SHA-256, which must match the downloaded bytes.
        Assert.Equal(file.Sha256, Convert.ToHexStringLower(SHA256.HashData(bytes)));
        // A folder download queues one job per file, leaves out the excluded secret/s.txt and
        // recreates box in the target.
        var folder = await other.QueueDownloadAsync(share, "box", target);
        Assert.Equal(["box/big.bin", "box/sub/a.txt"], folder.Select(j => j.RelativePath).Order());
        foreach (var job in folder) Assert.Equal("Succeeded", (await DoneAsync(other, job.Id)).Status);
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(target, "box", "sub", "a.txt")));

        var asked = new List<FileNameConflict>();
        // The first conflict is answered Skip and every later one KeepBoth.
        other.ResolveFileNameConflict = (c, _) => { asked.Add(c); return Task.FromResult(asked.Count == 1 ? FileNameConflictAction.Skip : FileNameConflictAction.KeepBoth); };
        // a.txt exists: Skip gives no job; the second call gets KeepBoth and writes "a (2).txt";
        // the third finds box itself present, is asked once for the folder and writes into "box
        // (2)", so asked holds two file conflicts and one folder conflict.
        Assert.Empty(await other.QueueDownloadAsync(share, "box/sub/a.txt", target + "/box/sub"));
        var kept = Assert.Single(await other.QueueDownloadAsync(share, "box/sub/a.txt", target + "/box/sub"));
        var copy = Assert.Single(await other.QueueDownloadAsync(share, "box", target), j => j.RelativePath == "box/sub/a.txt");
        Assert.Equal([new("a.txt", false), new("a.txt", false), new("box", true)], asked);
        Assert.Equal("Succeeded", (await DoneAsync(other, kept.Id)).Status);
        Assert.Equal("Succeeded", (await DoneAsync(other, copy.Id)).Status);
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(target, "box", "sub", "a (2).txt")));
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(target, "box (2)", "sub", "a.txt")));
    }

    [Fact]
    public async Task UploadWaitsForTheNetworkAndIsRefusedWhereNotAllowed()
    {
        await using var owner = await coordinator.UserAsync();
        await using var other = StandIn.Engine();
        var network = new Network();
        // The network status starts unavailable and is set before registering, so the upload below
        // has to wait.
        other.NetworkStatus = network;
        await other.RegisterAsync(coordinator.Url, "u" + Guid.NewGuid().ToString("N")[..10], StandIn.Password);
        var (share, box) = await SharedAsync(owner, other, SharePermission.Upload);
        Assert.Equal(SharePermission.Upload, share.Permissions);
        // With Upload only, the other account can list upload folders but not entries, and search
        // finds nothing of this owner.
        Assert.Contains("box/sub", await other.UploadFoldersAsync(share.Id, null));
        Assert.Equal("PermissionDenied", await Code(() => other.EntriesAsync(share.Id)));
        Assert.Empty((await other.SearchAsync(owner.State.UserName, null, 1)).Items);
        var source = Path.Combine(Temp(), "up.txt");
        File.WriteAllText(source, "uploaded");

        // While the owner's device takes the upload, its partial file is never a new file of the project.
        var seen = new List<string>();
        // Whenever the owner's engine changes while a transfer runs there, records its pending
        // additions followed by "running"; if only "running" is ever recorded, the partial file
        // never appeared as an addition.
        owner.Changed += () => { if (owner.ActivitySnapshot().Any(a => a.State == TransferState.Running)) lock (seen) seen.AddRange(owner.PendingProjectAdditions().SelectMany(b => b.Entries).Select(e => e.RelativePath).Append("running")); };
        var job = await other.QueueUploadAsync(share, source, "box/sub/up.txt", null);
        // After 300 ms the job must still be queued as WaitingForNetwork; setting IsAvailable
        // raises Changed and the upload then proceeds.
        await Task.Delay(300);
        Assert.Equal(("Queued", "WaitingForNetwork"), (other.Snapshot().Jobs.Single().Status, other.TransferWaitingReason));
        network.IsAvailable = true;
        Assert.Equal("Succeeded", (await DoneAsync(other, job.Id)).Status);
        Assert.Equal("uploaded", File.ReadAllText(Path.Combine(box, "sub", "up.txt")));
        Assert.Equal(["running"], seen.Distinct());
        // The finished upload is offered to the owner as exactly one pending addition.
        Assert.Equal("box/sub/up.txt", Assert.Single(Assert.Single(owner.PendingProjectAdditions()).Entries).RelativePath);
        // A target outside the project's roots fails with the owner's refusal code, and resuming
        // the failed job fails the same way.
        var refused = (await other.QueueUploadAsync(share, source, "elsewhere/up.txt", null)).Id;
        Assert.Equal("PathOutsideProject", (await DoneAsync(other, refused)).ErrorCode);
        // A resumed failed upload is carried to the owner again (and refused again).
        await other.ResumeJobAsync(refused);
        Assert.Equal("PathOutsideProject", (await DoneAsync(other, refused)).ErrorCode);

        // A second share with Download only refuses both a queued upload and the upload-folder
        // listing.
        var (closed, _) = await SharedAsync(owner, other, SharePermission.Download);
        Assert.Equal("PermissionDenied", (await DoneAsync(other, (await other.QueueUploadAsync(closed, source, "box/up.txt", null)).Id)).ErrorCode);
        Assert.Equal("PermissionDenied", await Code(() => other.UploadFoldersAsync(closed.Id, null)));
    }

    [Fact]
    public async Task RemoteDeleteWithThePasswordWithinTheRootsOnly()
    {
        await using var owner = await coordinator.UserAsync();
        await using var other = await coordinator.UserAsync();
        var (share, box) = await SharedAsync(owner, other, SharePermission.Download | SharePermission.Delete, "box-pass");
        Assert.True(share.RequiresPassword);
        Assert.Equal("WrongProjectPassword", await Code(() => other.DeleteAsync(share, "box/sub/a.txt", "wrong")));
        Assert.Equal("PathOutsideProject", await Code(() => other.DeleteAsync(share, "elsewhere/a.txt", "box-pass")));
        Assert.Equal("PathExcluded", await Code(() => other.DeleteAsync(share, "box/secret/s.txt", "box-pass")));
        // Deleting the root itself counts as outside the project, while a subfolder inside it is
        // deleted with its contents.
        Assert.Equal("PathOutsideProject", await Code(() => other.DeleteAsync(share, "box", "box-pass")));
        await other.DeleteAsync(share, "box/sub", "box-pass");
        Assert.False(Directory.Exists(Path.Combine(box, "sub")));
        Assert.Equal(["box", "box/big.bin"], (await other.EntriesAsync(share.Id, "box-pass")).Select(e => e.RelativePath).Order());
    }

    [Fact]
    public async Task PauseThenResumeFromTheOffsetAndCancel()
    {
        await using var owner = await coordinator.UserAsync();
        await using var other = await coordinator.UserAsync();
        var (share, box) = await SharedAsync(owner, other, SharePermission.Download);
        var paused = new HashSet<Guid>();
        // Returns true only the first time an id is added, so each job is paused once.
        bool First(Guid id) { lock (paused) return paused.Add(id); }
        // Each job is paused right after its first chunk.
        other.Changed += () => { foreach (var j in other.Snapshot().Jobs) if (j is { Status: "Running", Progress: > 0 } && First(j.Id)) _ = other.PauseJobAsync(j.Id); };
        var target = Temp();
        var job = await JobAsync(other, Assert.Single(await other.QueueDownloadAsync(share, "box/big.bin", target)).Id, "Paused");
        var offset = job.Progress;
        // The pause must land partway: some bytes received but not the whole file.
        Assert.InRange(offset, 1, job.Size - 1);
        var activity = Assert.Single(other.ActivitySnapshot());
        Assert.Equal((TransferState.Paused, true, owner.State.UserName, "big.bin"), (activity.State, activity.Incoming, activity.UserName, activity.FileName));

        await other.ResumeJobAsync(job.Id);
        Assert.Equal("Succeeded", (await DoneAsync(other, job.Id)).Status);
        Assert.Equal(File.ReadAllBytes(Path.Combine(box, "big.bin")), File.ReadAllBytes(Path.Combine(target, "big.bin")));
        // The coordinator records that the resumed transfer restarted at the paused offset as its
        // second attempt.
        var relayed = await RelayedAsync(other, job.TransferId);
        Assert.Equal((offset, 2L), (relayed!.Offset, relayed.AttemptNumber));

        var cancelled = await JobAsync(other, Assert.Single(await other.QueueDownloadAsync(share, "box/big.bin", Temp())).Id, "Paused");
        await other.CancelJobAsync(cancelled.Id);
        Assert.Equal("Cancelled", other.Snapshot().Jobs.Single(j => j.Id == cancelled.Id).Status);
        // Waits up to about 2 seconds for the ".part" file beside the target path to disappear
        // after cancelling.
        for (var i = 0; i < 40 && File.Exists(cancelled.LocalPath + ".part"); i++) await Task.Delay(50);
        Assert.False(File.Exists(cancelled.LocalPath + ".part"));
        relayed = await RelayedAsync(other, cancelled.TransferId);
        // A cancel is recorded on the coordinator as Failed with code Cancelled, and the job
        // leaves the activity list.
        Assert.Equal((TransferState.Failed, "Cancelled"), (relayed!.State, relayed.ErrorCode));
        Assert.Empty(other.ActivitySnapshot());

        // A resume asks again whether the project may be downloaded.
        var late = await JobAsync(other, Assert.Single(await other.QueueDownloadAsync(share, "box/big.bin", Temp())).Id, "Paused");
        // Resuming after the owner unpublishes fails as ProjectNotFound, so a resume checks access
        // again.
        await owner.UnpublishAsync(share.Id);
        await other.ResumeJobAsync(late.Id);
        Assert.Equal("ProjectNotFound", (await DoneAsync(other, late.Id)).ErrorCode);
    }

    [Fact]
    public async Task CommandForAnOfflineOwnerIsCarriedOutWhenItConnects()
    {
        var data = Temp();
        var owner = await coordinator.UserAsync(data);
        await using var other = await coordinator.UserAsync();
        var (share, box) = await SharedAsync(owner, other, SharePermission.Download | SharePermission.Delete);
        // The owner's engine is disposed, and the pause gives the coordinator time to report the
        // share offline.
        await owner.DisposeAsync();
        await Task.Delay(300);
        share = (await other.BrowseAsync()).Single(s => s.Id == share.Id);
        Assert.False(share.IsOnline);
        // The delete is accepted while the owner is offline but leaves the file; an engine
        // restoring the owner's session from the same data directory then carries it out, polled
        // for up to about 5 seconds.
        await other.DeleteAsync(share, "box/sub/a.txt", null);
        Assert.True(File.Exists(Path.Combine(box, "sub", "a.txt")));
        await using var again = StandIn.Engine(data);
        await again.RestoreSessionAsync();
        for (var i = 0; i < 100 && File.Exists(Path.Combine(box, "sub", "a.txt")); i++) await Task.Delay(50);
        Assert.False(File.Exists(Path.Combine(box, "sub", "a.txt")));
    }

    /// <summary>
    /// Test network status whose setter raises Changed on every assignment, whether or not the
    /// value changed.
    /// </summary>
    sealed class Network : INetworkStatus
    {
        bool available;
        public bool IsAvailable { get => available; set { available = value; Changed?.Invoke(this, EventArgs.Empty); } }
        public event EventHandler? Changed;
    }
}
