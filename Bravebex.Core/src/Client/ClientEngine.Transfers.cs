using System.Security.Cryptography;
using Bravebex.Contracts;
using Microsoft.AspNetCore.SignalR.Client;

namespace Qs.Client;

/// <summary>
/// A transfer this device asked for: a download into a local file or an upload from one. Jobs are
/// queued, kept across starts, and a paused one resumes from its checkpoint.
/// </summary>
public sealed class TransferJob
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>The coordinator's transfer, once requested.</summary>
    public Guid? TransferId { get; set; }
    /// <summary>Shared by the jobs of one download call; <see cref="Directory"/> is where that call puts them.</summary>
    public Guid Batch { get; set; }
    public string Directory { get; set; } = "";
    public bool WholeProject { get; set; }
    public string AccountId { get; set; } = "";
    public Guid ProjectId { get; set; }
    public string ProjectName { get; set; } = "";
    public string OwnerId { get; set; } = "";
    public string OwnerName { get; set; } = "";
    public string RelativePath { get; set; } = "";
    public string LocalPath { get; set; } = "";
    public string? Password { get; set; }
    public TransferOperation Operation { get; set; }
    /// <summary>Queued, Connecting, Running, VerifyingFile, Paused, Succeeded, Failed or Cancelled.</summary>
    public string Status { get; set; } = "Queued";
    public long Progress { get; set; }
    public long Size { get; set; }
    public string? Sha256 { get; set; }
    public string? ErrorCode { get; set; }
    public TransferTransport Transport { get; set; }
    public TransferCheckpoint? Checkpoint { get; set; }
    public bool Finished => Status is "Succeeded" or "Failed" or "Cancelled";
}

/// <summary>What the transfer queue reads: where downloads go and how many run at once.</summary>
public sealed record TransferPreferences(string DownloadDirectory, int MaxParallelTransfers);

/// <summary>A transfer of this account on the Current activity tab, as requester or as owner.</summary>
public sealed record TransferActivity(Guid Id, string OwnerId, string RequesterId, string UserName, bool Incoming, string FileName,
    TransferOperation Operation, TransferState State, TransferTransport Transport, long Size, long BytesTransferred);

public sealed record FileNameConflict(string RelativePath, bool IsDirectory);
public enum FileNameConflictAction { ReplaceExisting, Skip, KeepBoth }

public sealed partial class ClientSnapshot
{
    public IReadOnlyList<TransferJob> Jobs { get; internal set; } = [];
}

public sealed partial class ClientState
{
    public List<TransferJob> Jobs { get; set; } = [];
    public TransferPreferences? Transfers { get; set; }
}

public sealed partial class ClientEngine
{
    const int Chunk = 1 << 18;
    readonly Dictionary<Guid, CancellationTokenSource> runningJobs = [];
    readonly Dictionary<Guid, TransferActivity> served = [];
    TaskCompletionSource wake = new(TaskCreationOptions.RunContinuationsAsynchronously);
    INetworkStatus? watchedNetwork;
    bool pumping;

    /// <summary>Asked when a download's or an upload's name is taken; unset, the existing one is replaced.</summary>
    public Func<FileNameConflict, CancellationToken, Task<FileNameConflictAction>>? ResolveFileNameConflict { get; set; }

    public TransferPreferences TransferPreferences => State.Transfers ?? new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"), 3);
    public void SetTransferPreferences(TransferPreferences value) { State.Transfers = value; SaveState(); OnChanged(); }

    /// <summary>The text key of why queued transfers wait, or null while they may run.</summary>
    public string? TransferWaitingReason => network is null || network.IsAvailable ? null : "WaitingForNetwork";

    /// <summary>Other users' published projects that this account may see.</summary>
    public Task<List<ShareSummary>> BrowseAsync(CancellationToken ct = default) => GetAsync<List<ShareSummary>>("/api/shares", ct);

    /// <summary>The folders of a project that an upload may go into.</summary>
    public Task<List<string>> UploadFoldersAsync(Guid id, string? password) => PostAsync<List<string>>($"/api/shares/{id}/folders", new AccessRequest(password ?? ""));

    /// <summary>
    /// Queues the download of a file, of a folder (<paramref name="relativePath"/>) or of the whole
    /// project (null) into <paramref name="directory"/>, the download folder when null. A name that
    /// is taken there asks <see cref="ResolveFileNameConflict"/> first.
    /// </summary>
    public async Task<List<TransferJob>> QueueDownloadAsync(ShareSummary project, string? relativePath, string? directory = null, string? password = null, CancellationToken ct = default)
    {
        var entries = await EntriesAsync(project.Id, password, ct);
        var files = entries.Where(e => !e.IsDirectory && LocalFiles.SafeWirePath(e.RelativePath) && (relativePath is null || e.RelativePath == relativePath || e.RelativePath.StartsWith(relativePath + "/"))).ToList();
        if (files.Count == 0) throw new ClientException("NothingToDownload");
        var name = relativePath is null ? string.Join("_", project.Name.Split(Path.GetInvalidFileNameChars())) : relativePath.Split('/')[^1];
        var target = Path.Combine(directory ?? TransferPreferences.DownloadDirectory, name);
        var isDirectory = files.Count > 1 || files[0].RelativePath != relativePath;
        if (File.Exists(target) || Directory.Exists(target))
            switch (await AskAsync(new(name, isDirectory), ct))
            {
                case FileNameConflictAction.Skip: return [];
                case FileNameConflictAction.KeepBoth: target = Unique(target); break;
            }
        var batch = Guid.NewGuid();
        var jobs = files.Select(e => new TransferJob
        {
            Batch = batch, Directory = target, WholeProject = relativePath is null, AccountId = State.Token?.UserId ?? "", ProjectId = project.Id, ProjectName = project.Name,
            OwnerId = project.OwnerId, OwnerName = project.OwnerName, RelativePath = e.RelativePath, Password = password, Operation = TransferOperation.Download, Size = e.Size, Sha256 = e.Sha256,
            LocalPath = Path.GetFullPath(Path.Combine(target, (relativePath is null ? e.RelativePath : e.RelativePath[relativePath.Length..].TrimStart('/')).Replace('/', Path.DirectorySeparatorChar))),
        }).ToList();
        Enqueue(jobs);
        return jobs;
    }

    /// <summary>Queues the upload of a local file to <paramref name="destination"/> in another user's project.</summary>
    public Task<TransferJob> QueueUploadAsync(ShareSummary project, string file, string destination, string? password)
    {
        var job = new TransferJob
        {
            AccountId = State.Token?.UserId ?? "", ProjectId = project.Id, ProjectName = project.Name, OwnerId = project.OwnerId, OwnerName = project.OwnerName,
            RelativePath = destination, LocalPath = Path.GetFullPath(file), Password = password, Operation = TransferOperation.Upload, Size = new FileInfo(file).Length,
        };
        Enqueue([job]);
        return Task.FromResult(job);
    }

    /// <summary>
    /// Asks the owner's device to delete a file or folder of its project; waits for its answer
    /// while it is online, else leaves the command waiting at the coordinator.
    /// </summary>
    public async Task DeleteAsync(ShareSummary project, string relativePath, string? password)
    {
        var answer = await PostAsync<TransferResponse>("/api/transfers", new TransferRequest(project.Id, TransferOperation.Delete, relativePath, null, password));
        for (var online = project.IsOnline; online; online = (await BrowseAsync()).Any(s => s.Id == project.Id && s.IsOnline))
        {
            var until = DateTime.UtcNow.AddSeconds(5);
            if ((await FollowAsync(answer.Id, _ => DateTime.UtcNow > until, default)).State == TransferState.Succeeded) return;
        }
    }

    public Task PauseJobAsync(Guid id) => StopAsync(id, "Paused", t => PostAsync($"/api/transfers/{t}/pause", null));
    public Task CancelJobAsync(Guid id) => StopAsync(id, "Cancelled", t => DeleteAsync($"/api/transfers/{t}"));

    /// <summary>Puts a paused or failed job back in the queue; it continues from its checkpoint.</summary>
    public Task ResumeJobAsync(Guid id)
    {
        lock (store) if (State.Jobs.FirstOrDefault(j => j.Id == id) is { Status: "Paused" or "Failed" } job) { job.Status = "Queued"; job.ErrorCode = null; }
        SaveState(); OnChanged();
        return Task.CompletedTask;
    }

    TransferJob[] Jobs() { lock (store) return [.. State.Jobs.Where(j => j.AccountId == State.Token?.UserId)]; }
    partial void SnapshotTransfers(ClientSnapshot snapshot) => snapshot.Jobs = Jobs();

    /// <summary>Each unfinished transfer of this account: its own jobs, and what this device serves to others.</summary>
    public TransferActivity[] ActivitySnapshot()
    {
        var me = State.Token?.UserId ?? "";
        lock (store) return [.. Jobs().Where(j => !j.Finished).Select(j => new TransferActivity(j.Id, j.OwnerId, me, j.OwnerName, j.Operation == TransferOperation.Download,
            Path.GetFileName(j.RelativePath), j.Operation, j.Status switch { "Running" => TransferState.Running, "Paused" => TransferState.Paused, _ => TransferState.Started }, j.Transport, j.Size, j.Progress)), .. served.Values];
    }

    /// <summary>Runs when a job has ended for good (succeeded, failed or cancelled).</summary>
    partial void OnTransferFinished(TransferJob job);

    partial void OnHubTransfers(HubConnection hub)
    {
        hub.On<TransferCommand>(Protocol.TransferRequested, c => { _ = ServeAsync(c); });
        hub.On<TransferResponse>(Protocol.TransferChanged, _ => Wake());
        hub.On<TransferResponse>(Protocol.TransferFinished, _ => Wake());
        lock (store)
        {
            // Jobs that were moving when the engine last stopped go back to the queue.
            foreach (var job in State.Jobs.Where(j => j.Status is "Connecting" or "Running" or "VerifyingFile" && !runningJobs.ContainsKey(j.Id))) job.Status = "Queued";
            if (!pumping) { pumping = true; Changed += Pump; }
            if (network is not null && network != watchedNetwork) { watchedNetwork = network; network.Changed += (_, _) => Pump(); }
        }
    }

    void Enqueue(List<TransferJob> jobs) { lock (store) State.Jobs.AddRange(jobs); SaveState(); OnChanged(); }
    void Wake() => Interlocked.Exchange(ref wake, new(TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult();

    /// <summary>Starts queued jobs of this account, up to the parallel limit, while connected and not waiting.</summary>
    void Pump()
    {
        if (!IsConnected || TransferWaitingReason is not null) return;
        lock (store)
            foreach (var job in State.Jobs.Where(j => j.Status == "Queued" && j.AccountId == State.Token?.UserId && !runningJobs.ContainsKey(j.Id)).Take(TransferPreferences.MaxParallelTransfers - runningJobs.Count).ToList())
            {
                var cts = new CancellationTokenSource();
                runningJobs[job.Id] = cts; job.Status = "Connecting";
                _ = Task.Run(() => RunAsync(job, cts));
            }
    }

    async Task RunAsync(TransferJob job, CancellationTokenSource cts)
    {
        string status; string? error = null;
        try { await (job.Operation == TransferOperation.Download ? DownloadAsync(job, cts.Token) : UploadAsync(job, cts.Token)); status = "Succeeded"; }
        // A lost connection or network sends the job back to the queue.
        catch (Exception) when (!IsConnected || TransferWaitingReason is not null) { status = "Queued"; }
        catch (Exception e) { status = "Failed"; error = Code(e); }
        // A pause or cancel has set the status already, unless the job got done first.
        lock (store) { runningJobs.Remove(job.Id); if (status == "Succeeded" || !cts.IsCancellationRequested) { job.Status = status; job.ErrorCode = error; } }
        cts.Dispose();
        if (job.Status == "Cancelled") Discard(job);
        SaveState(); OnChanged();
        if (job.Finished) OnTransferFinished(job);
    }

    async Task StopAsync(Guid id, string status, Func<Guid, Task> tell)
    {
        TransferJob? job; bool running;
        lock (store)
        {
            job = State.Jobs.FirstOrDefault(j => j.Id == id);
            if (job is null || job.Finished || job.Status == status) return;
            job.Status = status;
            if (running = runningJobs.TryGetValue(id, out var cts)) cts!.Cancel();
        }
        SaveState(); OnChanged();
        if (job.TransferId is { } transfer) await tell(transfer);
        if (!running && status == "Cancelled") { Discard(job); OnTransferFinished(job); }
    }

    /// <summary>Moves a running job on, unless a pause or cancel came first.</summary>
    void Step(TransferJob job, string status, CancellationToken ct) { lock (store) if (!ct.IsCancellationRequested) job.Status = status; OnChanged(); }

    static void Discard(TransferJob job) { try { if (job.Operation == TransferOperation.Download) File.Delete(job.LocalPath + ".part"); } catch (IOException) { } }

    /// <summary>
    /// Fetches the relayed bytes into a partial file from the checkpoint on, then checks the
    /// whole file's size and SHA-256 against the owner's before it takes the file's name.
    /// </summary>
    async Task DownloadAsync(TransferJob job, CancellationToken ct)
    {
        var part = job.LocalPath + ".part";
        Directory.CreateDirectory(Path.GetDirectoryName(part)!);
        var offset = job.TransferId is null || !File.Exists(part) ? 0 : Math.Min(new FileInfo(part).Length, job.Checkpoint?.Offset ?? 0);
        var answer = await RequestAsync(job, offset, ct);
        await using (var file = new FileStream(part, FileMode.OpenOrCreate))
        {
            // The relay answers with the new attempt at this offset, or with all the bytes when they came before the pause.
            file.SetLength(job.Progress = offset); file.Position = offset;
            while (true)
            {
                answer = await FollowAsync(answer.Id, r => r.BytesTransferred > job.Progress, ct);
                if (answer.BytesTransferred <= job.Progress) break;
                var data = await GetAsync<byte[]>($"/api/transfers/{answer.Id}/content?offset={job.Progress}", ct);
                await file.WriteAsync(data, ct);
                job.Progress += data.Length; job.Checkpoint = new(answer.AttemptId, job.Progress);
                Step(job, "Running", ct);
            }
        }
        Step(job, "VerifyingFile", ct);
        if (new FileInfo(part).Length != answer.Size || !string.Equals(await HashAsync(part, ct), answer.Sha256, StringComparison.OrdinalIgnoreCase))
        { File.Delete(part); job.TransferId = null; throw new ClientException("FileVerificationFailed"); }
        File.Move(part, job.LocalPath, true);
    }

    /// <summary>Sends the file's bytes to the relay from where it stands; the owner's device takes them when all are there.</summary>
    async Task UploadAsync(TransferJob job, CancellationToken ct)
    {
        Step(job, "VerifyingFile", ct);
        job.Sha256 = await HashAsync(job.LocalPath, ct); job.Size = new FileInfo(job.LocalPath).Length;
        var answer = await RequestAsync(job, null, ct);
        await using (var file = File.OpenRead(job.LocalPath))
        {
            file.Position = job.Progress = answer.ConfirmedOffset;
            var buffer = new byte[Chunk];
            for (int n; (n = await file.ReadAsync(buffer, ct)) > 0;)
            {
                await PostAsync($"/api/transfers/{answer.Id}/content?attempt={answer.AttemptId}", buffer[..n], ct);
                job.Progress += n; Step(job, "Running", ct);
            }
        }
        await FollowAsync(answer.Id, _ => false, ct);
    }

    /// <summary>A new request for the job, or the resumption of its transfer at <paramref name="offset"/>.</summary>
    async Task<TransferResponse> RequestAsync(TransferJob job, long? offset, CancellationToken ct)
    {
        Step(job, "Connecting", ct);
        var answer = job.TransferId is { } id
            ? await PostAsync<TransferResponse>($"/api/transfers/{id}/resume", new ResumeRequest(offset, job.Password), ct)
            : await PostAsync<TransferResponse>("/api/transfers", new TransferRequest(job.ProjectId, job.Operation, job.RelativePath, job.Size, job.Password) { Sha256 = job.Sha256 }, ct);
        job.TransferId = answer.Id; job.Transport = answer.Transport; job.Checkpoint = new(answer.AttemptId, answer.Offset);
        SaveState();
        return answer;
    }

    /// <summary>Follows a transfer until it succeeds or <paramref name="ready"/> holds; a failed one throws its code.</summary>
    async Task<TransferResponse> FollowAsync(Guid id, Func<TransferResponse, bool> ready, CancellationToken ct)
    {
        while (true)
        {
            var signal = wake.Task;
            var answer = await GetAsync<TransferResponse>($"/api/transfers/{id}", ct);
            if (answer.State == TransferState.Failed) throw new ClientException(answer.ErrorCode ?? "TransferFailed");
            if (answer.State == TransferState.Succeeded || ready(answer)) return answer;
            await Task.WhenAny(signal, Task.Delay(1000, ct));
            ct.ThrowIfCancellationRequested();
        }
    }

    /// <summary>
    /// Carries out another user's command on this device's own published project: sends a file's
    /// bytes, takes an uploaded file, or deletes; then acknowledges it with a receipt.
    /// </summary>
    async Task ServeAsync(TransferCommand c)
    {
        var name = c.RequesterId;
        try { name = (await ChatUserAsync(c.RequesterId)).Name; } catch (Exception) { }
        void Track(TransferState state, long done)
        {
            lock (store) served[c.TransferId] = new(c.TransferId, State.Token?.UserId ?? "", c.RequesterId, name, c.Operation == TransferOperation.Upload,
                Path.GetFileName(c.RelativePath), c.Operation, state, TransferTransport.Relay, c.Size, done);
            OnChanged();
        }
        Track(TransferState.Started, c.Offset);
        var receipt = new TransferReceipt(true) { AttemptId = c.AttemptId };
        try
        {
            var project = Local(c.ShareId);
            // A root itself is served but never replaced nor deleted, and a deleted folder holds no excluded path.
            if (c.Operation != TransferOperation.Download && (!c.RelativePath.Contains('/') || project.ExcludedPaths.Any(x => x.StartsWith(c.RelativePath + "/", StringComparison.OrdinalIgnoreCase))))
                throw new ClientException(c.RelativePath.Contains('/') ? "PathExcluded" : "PathOutsideProject");
            var path = LocalFiles.Resolve(project, c.RelativePath);
            if (c.Operation == TransferOperation.Download)
            {
                receipt = receipt with { Sha256 = await HashAsync(path, default) };
                await using var file = File.OpenRead(path);
                file.Position = c.Offset;
                var buffer = new byte[Chunk];
                for (int n; (n = await file.ReadAsync(buffer)) > 0;)
                {
                    // The relay holds only so much ahead of the requester; a full one is tried again shortly.
                    while (true)
                        try { await PostAsync($"/api/transfers/{c.TransferId}/content?attempt={c.AttemptId}", buffer[..n]); break; }
                        catch (ClientException e) when (e.Code == "RelayFull") { await Task.Delay(50); }
                    Track(TransferState.Running, file.Position);
                }
            }
            else if (c.Operation == TransferOperation.Upload)
            {
                if (File.Exists(path) || Directory.Exists(path))
                    switch (await AskAsync(new(c.RelativePath, Directory.Exists(path)), default))
                    {
                        case FileNameConflictAction.Skip: throw new ClientException("FileSkipped");
                        case FileNameConflictAction.KeepBoth: path = Unique(path); break;
                    }
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Written outside the project, so a half-written file is never one of its new files.
                var part = Path.Combine(DataDirectory, $"{c.TransferId:N}.part");
                await using (var file = File.Create(part))
                    while (file.Length < c.Size)
                    {
                        var data = await GetAsync<byte[]>($"/api/transfers/{c.TransferId}/content?offset={file.Length}");
                        if (data.Length == 0) throw new ClientException("FileVerificationFailed");
                        await file.WriteAsync(data);
                        Track(TransferState.Running, file.Length);
                    }
                if (!string.Equals(await HashAsync(part, default), c.Sha256, StringComparison.OrdinalIgnoreCase)) { File.Delete(part); throw new ClientException("FileVerificationFailed"); }
                File.Move(part, path, true);
                receipt = receipt with { Sha256 = c.Sha256 };
            }
            else
            {
                if (Directory.Exists(path)) Directory.Delete(path, true);
                else if (File.Exists(path)) File.Delete(path);
                else throw new ClientException("FileNotFound");
                lock (projectGate) project.Entries = [.. project.Entries.Where(e => !LocalFiles.Excluded(e.RelativePath, [c.RelativePath]))];
                ProjectsSaved();
            }
        }
        catch (Exception e) { receipt = new TransferReceipt(false, Code(e)) { AttemptId = c.AttemptId }; }
        lock (store) served.Remove(c.TransferId);
        try { await PostAsync($"/api/transfers/{c.TransferId}/receipt", receipt); } catch (Exception) { }
        OnChanged();
    }

    Task<FileNameConflictAction> AskAsync(FileNameConflict conflict, CancellationToken ct) =>
        ResolveFileNameConflict?.Invoke(conflict, ct) ?? Task.FromResult(FileNameConflictAction.ReplaceExisting);

    /// <summary>The first free "name (n).ext" next to a taken path.</summary>
    static string Unique(string path)
    {
        for (var i = 2; ; i++)
        {
            var next = Path.Combine(Path.GetDirectoryName(path)!, $"{Path.GetFileNameWithoutExtension(path)} ({i}){Path.GetExtension(path)}");
            if (!File.Exists(next) && !Directory.Exists(next)) return next;
        }
    }

    static async Task<string> HashAsync(string path, CancellationToken ct) { await using var file = File.OpenRead(path); return Convert.ToHexStringLower(await SHA256.HashDataAsync(file, ct)); }
}
