using Bravebex.Contracts;

namespace Qs.Client;

/// <summary>Search of others' published files, and the profile's account workspace: projects, transfers, history, commands, files.</summary>
public sealed partial class ClientEngine
{
    /// <summary>
    /// One page (50) of the files in other users' published projects whose owner's name contains
    /// <paramref name="owner"/> and whose name matches <paramref name="pattern"/>: * and ? as wildcards, else a part of the name.
    /// </summary>
    public Task<FileSearchPage> SearchAsync(string? owner, string? pattern, int page, CancellationToken ct = default) =>
        GetAsync<FileSearchPage>($"/api/search?owner={Uri.EscapeDataString(owner?.Trim() ?? "")}&pattern={Uri.EscapeDataString(pattern?.Trim() ?? "")}&page={page}", ct);

    /// <summary>Every hit of <see cref="SearchAsync"/>, page after page.</summary>
    public async Task<List<FileSearchHit>> SearchPublicFilesAsync(string? user, string? file, CancellationToken ct = default)
    {
        var hits = new List<FileSearchHit>();
        for (var page = 1; ; page++)
        {
            var found = await SearchAsync(user, file, page, ct);
            hits.AddRange(found.Items);
            if (found.Items.Count == 0 || hits.Count >= found.Total) return hits;
        }
    }

    /// <summary>One page of the account's projects, active transfers, transfer history and waiting commands; the coordinator corrects a page past the end.</summary>
    public Task<AccountWorkspace> GetAccountWorkspaceAsync(int page, CancellationToken ct = default) => GetAsync<AccountWorkspace>($"/api/account/workspace?page={page}", ct);

    /// <summary>A page of an own project's published files, as the coordinator has them.</summary>
    public Task<AccountFiles> GetAccountFilesAsync(Guid project, int page, CancellationToken ct = default) => GetAsync<AccountFiles>($"/api/account/projects/{project}/files?page={page}", ct);

    /// <summary>Asks the device that publishes an own project to delete a file; it waits at the coordinator while that device is offline.</summary>
    public Task DeleteAccountFileAsync(Guid project, string relativePath, CancellationToken ct = default) =>
        PostAsync("/api/transfers", new TransferRequest(project, TransferOperation.Delete, relativePath) { RequesterDeviceId = State.DeviceId }, ct);

    /// <summary>Cancels a transfer of the account; one that this device runs stops here too.</summary>
    public Task CancelAccountTransferAsync(Guid id)
    {
        TransferJob? job;
        lock (store) job = State.Jobs.FirstOrDefault(j => j.TransferId == id && !j.Finished);
        return job is null ? DeleteAsync($"/api/transfers/{id}") : CancelJobAsync(job.Id);
    }
}
