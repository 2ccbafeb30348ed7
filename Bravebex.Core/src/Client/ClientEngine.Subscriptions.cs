using Bravebex.Contracts;
using Microsoft.AspNetCore.SignalR.Client;

namespace Qs.Client;

/// <summary>
/// Another user's project that this account downloaded. The whole of it downloaded into a folder
/// can be subscribed: then its published changes are fetched into that folder. A part downloaded
/// gives notifications only (its row follows the project, <see cref="Deleted"/> when it is gone).
/// </summary>
public sealed record TrackedProject
{
    public Guid Id { get; set; }
    public string AccountId { get; set; } = "";
    public ShareSummary Project { get; set; } = null!;
    /// <summary>Where the whole project was downloaded; empty when only a part was.</summary>
    public string Directory { get; set; } = "";
    public string? Password { get; set; }
    /// <summary>The SHA-256 of each file as last fetched into <see cref="Directory"/>.</summary>
    public Dictionary<string, string> Files { get; set; } = [];
    public string? ErrorCode { get; set; }
    public bool IsSubscribed { get; set; }
    /// <summary>Every file of the whole project arrived in <see cref="Directory"/>.</summary>
    public bool CanSubscribe { get; set; }
    public bool Closed { get; set; }
    public bool Deleted { get; set; }
}

public sealed partial class ClientSnapshot
{
    public IReadOnlyList<TrackedProject> TrackedProjects { get; internal set; } = [];
}

public sealed partial class ClientState
{
    public List<TrackedProject> Tracked { get; set; } = [];
}

public sealed partial class ClientEngine
{
    public async Task SetProjectSubscriptionAsync(Guid id, bool on)
    {
        lock (store) { var t = Tracked(id); if (on && !t.CanSubscribe) throw new ClientException("SubscriptionNeedsAllFiles"); t.IsSubscribed = on; }
        SaveState(); OnChanged();
        if (on) await FetchChangesAsync(id);
    }

    /// <summary>Stops following the project and hides its row until it is downloaded again.</summary>
    public Task CloseTrackedProjectAsync(Guid id)
    {
        lock (store) { var t = Tracked(id); t.Closed = true; t.IsSubscribed = false; }
        SaveState(); OnChanged();
        return Task.CompletedTask;
    }

    TrackedProject Tracked(Guid id) => State.Tracked.FirstOrDefault(t => t.Id == id && t.AccountId == State.Token?.UserId) ?? throw new ClientException("ProjectNotFound");

    partial void SnapshotSubscriptions(ClientSnapshot snapshot)
    {
        lock (store) snapshot.TrackedProjects = [.. State.Tracked.Where(t => t.AccountId == State.Token?.UserId).Select(t => t with { Files = new(t.Files) })];
    }

    /// <summary>
    /// A finished download batch tracks its project: a whole one records its folder and the files
    /// that arrived, and can be subscribed once every file did.
    /// </summary>
    partial void OnTransferFinished(TransferJob job)
    {
        if (job.Operation != TransferOperation.Download) return;
        lock (store)
        {
            var batch = State.Jobs.Where(j => j.Batch == job.Batch).ToList();
            if (!batch.All(j => j.Finished)) return;
            var t = State.Tracked.FirstOrDefault(p => p.Id == job.ProjectId && p.AccountId == job.AccountId);
            if (t is null) State.Tracked.Add(t = new() { Id = job.ProjectId, AccountId = job.AccountId,
                Project = new(job.ProjectId, job.ProjectName, true, job.OwnerId, Guid.Empty, true, job.Password is not null, SharePermission.Download) { OwnerName = job.OwnerName } });
            t.Closed = false; t.Password = job.Password ?? t.Password;
            if (job.WholeProject)
            {
                if (t.Directory != job.Directory) { t.Directory = job.Directory; t.Files = []; t.CanSubscribe = t.IsSubscribed = false; }
                foreach (var j in batch.Where(j => j.Status == "Succeeded")) t.Files[j.RelativePath] = j.Sha256 ?? "";
                var failed = batch.FirstOrDefault(j => j.Status != "Succeeded");
                t.CanSubscribe |= failed is null;
                t.ErrorCode = t.IsSubscribed && failed is not null ? failed.ErrorCode ?? failed.Status : null;
            }
        }
        SaveState(); OnChanged();
    }

    /// <summary>
    /// A tracked project changed: its row takes the project as it stands now (deleted when it is no
    /// longer published), and a subscribed one queues the download of each new or changed file into its folder.
    /// </summary>
    async Task FetchChangesAsync(Guid id)
    {
        TrackedProject? t;
        lock (store) t = State.Tracked.FirstOrDefault(p => p.Id == id && p.AccountId == State.Token?.UserId && !p.Closed);
        if (t is null) return;
        try
        {
            var share = (await BrowseAsync()).FirstOrDefault(s => s.Id == id);
            lock (store) { t.Deleted = share is null; t.Project = share ?? t.Project; t.ErrorCode = t.Deleted ? "ProjectNotFound" : t.ErrorCode is "ProjectNotFound" ? null : t.ErrorCode; }
            if (share is not null && t.IsSubscribed)
            {
                var entries = await EntriesAsync(id, t.Password);
                List<TransferJob> jobs;
                lock (store)
                {
                    var batch = Guid.NewGuid();
                    t.ErrorCode = null;
                    jobs = [.. entries.Where(e => !e.IsDirectory && LocalFiles.SafeWirePath(e.RelativePath) && t.Files.GetValueOrDefault(e.RelativePath) != e.Sha256).Select(e => new TransferJob
                    {
                        Batch = batch, Directory = t.Directory, WholeProject = true, AccountId = t.AccountId, ProjectId = id, ProjectName = share.Name, OwnerId = share.OwnerId, OwnerName = share.OwnerName,
                        RelativePath = e.RelativePath, Password = t.Password, Operation = TransferOperation.Download, Size = e.Size, Sha256 = e.Sha256,
                        LocalPath = Path.GetFullPath(Path.Combine(t.Directory, e.RelativePath.Replace('/', Path.DirectorySeparatorChar))),
                    }).Where(j => !State.Jobs.Any(q => !q.Finished && q.LocalPath == j.LocalPath))];
                }
                if (jobs.Count > 0) Enqueue(jobs);
            }
        }
        catch (Exception e) when (e is HttpRequestException or ClientException) { lock (store) t.ErrorCode = Code(e); }
        SaveState(); OnChanged();
    }

    partial void OnHubSubscriptions(HubConnection hub) => hub.On<Guid>(Protocol.ProjectsChanged, id => { _ = FetchChangesAsync(id); });
}
