using System.Security.Cryptography;
using System.Text;
using Bravebex.Contracts;
using Microsoft.AspNetCore.SignalR.Client;

namespace Qs.Client;

/// <summary>This device's projects: create, add files, publish, unpublish, delete, new files under published roots.</summary>
public sealed partial class ClientEngine
{
    readonly object projectGate = new();
    static readonly StringComparer PathCase = StringComparer.OrdinalIgnoreCase;

    LocalProject Local(Guid id) { lock (projectGate) return State.Projects.FirstOrDefault(p => p.Id == id) ?? throw new ClientException("ProjectNotFound"); }
    List<LocalProject> LocalCopies() { lock (projectGate) return [.. State.Projects.Select(p => p with { })]; }
    void ProjectsSaved() { SaveState(); OnProjectsChanged(); OnChanged(); }

    public ClientSnapshot Snapshot()
    {
        var snapshot = new ClientSnapshot { Projects = LocalCopies() };
        SnapshotTransfers(snapshot); SnapshotSubscriptions(snapshot);
        return snapshot;
    }
    /// <summary>Each area fills its own members of the snapshot.</summary>
    partial void SnapshotTransfers(ClientSnapshot snapshot);
    partial void SnapshotSubscriptions(ClientSnapshot snapshot);

    /// <summary>
    /// Creates a local project, or saves one with the password action of <see cref="ProjectPasswordOption"/>;
    /// a published project is published again.
    /// </summary>
    public async Task<LocalProject> SaveProjectAsync(LocalProjectSettings settings, IProgress<ProjectPublicationProgress>? progress = null, CancellationToken ct = default)
    {
        var next = (LocalCopies().FirstOrDefault(p => p.Id == settings.Id) ?? new() { Id = settings.Id }) with
        {
            Name = settings.Name.Trim(), Roots = settings.Roots, Audience = settings.Audience, PublicPermissions = settings.PublicPermissions,
            Grants = [.. settings.Grants.Where(g => !g.FromGroup)], ExcludedPaths = settings.ExcludedPaths,
        };
        if (next.Name.Length == 0) throw new ClientException("ProjectNameRequired");
        if (next.Roots.Count == 0) throw new ClientException("ChooseFiles");
        foreach (var root in next.Roots) { LocalFiles.RejectLinks(root.Path); if (!LocalFiles.SafeWirePath(root.Alias) || root.Alias.Contains('/')) throw new ClientException("InvalidPath"); }
        if (next.Roots.DistinctBy(r => r.Alias, PathCase).Count() < next.Roots.Count) throw new ClientException("DuplicateRootName");
        if (!next.ExcludedPaths.All(LocalFiles.SafeWirePath)) throw new ClientException("InvalidPath");
        switch (settings.PasswordAction)
        {
            case "set" when string.IsNullOrEmpty(settings.Password): throw new ClientException("PasswordRequired");
            case "set": next.RequiresPassword = true; next.Password = settings.Password; break;
            case "clear": next.RequiresPassword = false; next.Password = null; break;
        }
        // The coordinator's copy of an unpublished project takes the edit first, so it never holds an older one.
        if (!next.Published && next.Version > 0)
        {
            next.Version = (await PostAsync<ProjectSettings>($"/api/projects/{next.Id}/settings", new UpdateProjectSettings(next.Version, next.Name, next.Audience, next.PublicPermissions, false,
                settings.PasswordAction, settings.Password, Requests(next.Grants), next.ExcludedPaths), ct)).Version;
            next.Password = null;
        }
        lock (projectGate) State.Projects = State.Projects.Any(p => p.Id == next.Id) ? [.. State.Projects.Select(p => p.Id == next.Id ? next : p)] : [.. State.Projects, next];
        ProjectsSaved();
        if (next.Published) await PublishAsync(next, null, progress, ct); else progress?.Report(new("ProjectSaving"));
        return next with { };
    }

    /// <summary>Adds files or folders (not already in it) as roots of a project; a published project is published again.</summary>
    public async Task AddProjectPathsAsync(Guid id, IEnumerable<string> paths, IProgress<ProjectPublicationProgress>? progress = null, CancellationToken ct = default)
    {
        var project = Local(id);
        var roots = project.Roots;
        foreach (var path in paths)
            if (!roots.Any(r => PathCase.Equals(r.Path, Path.TrimEndingDirectorySeparator(Path.GetFullPath(path))) || r.IsDirectory && LocalFiles.Within(path, r.Path))) roots = [.. roots, LocalFiles.Root(path, roots)];
        project.Roots = roots; ProjectsSaved();
        if (project.Published) await PublishAsync(project, null, progress, ct);
    }

    /// <summary>Catalogues the project's roots (cancellable until the publishing stage) and publishes it.</summary>
    public Task PublishAsync(LocalProject project, IProgress<ProjectPublicationProgress>? progress = null, CancellationToken ct = default) => PublishAsync(Local(project.Id), null, progress, ct);

    static List<UserPermissionRequest> Requests(List<ProjectGrant> grants) => [.. grants.Select(g => new UserPermissionRequest(g.UserId, g.Permissions))];

    public Task PublishAllAsync() => Task.Run(async () => { foreach (var project in LocalCopies()) await PublishAsync(project); });

    async Task PublishAsync(LocalProject project, Func<string, bool>? keep, IProgress<ProjectPublicationProgress>? progress, CancellationToken ct)
    {
        var entries = await LocalFiles.CatalogAsync(project, keep, progress, ct);
        ct.ThrowIfCancellationRequested();
        progress?.Report(new("ProjectPublishing"));
        var result = await PostAsync<PublishResult>($"/api/projects/{project.Id}", new PublishShareRequest(State.DeviceId, project.Name, true, project.Audience, project.PublicPermissions,
            project.RequiresPassword ? project.Password : null, Requests(project.Grants), entries)
            { PreservePassword = project.RequiresPassword, ExcludedPaths = project.ExcludedPaths });
        project.Version = result.Version; project.Published = true; project.Entries = entries; project.Password = null;
        ProjectsSaved();
    }

    public async Task UnpublishAsync(Guid id)
    {
        try { Absorb(await PostAsync<ProjectSettings>($"/api/projects/{id}/unpublish", null)); }
        catch (ClientException e) when (e.Status == 404) { Local(id).Published = false; ProjectsSaved(); }
    }

    /// <summary>Removes projects from the coordinator and from this device (the files stay on disk).</summary>
    public async Task DeleteProjectsAsync(IEnumerable<Guid> ids)
    {
        foreach (var id in ids.ToList())
        {
            try { await DeleteAsync($"/api/projects/{id}"); } catch (ClientException e) when (e.Status == 404) { }
            lock (projectGate) State.Projects = [.. State.Projects.Where(p => p.Id != id)];
        }
        ProjectsSaved();
    }

    /// <summary>The entries of a published project as its owner lets this account see them.</summary>
    public Task<List<ShareEntryRequest>> EntriesAsync(Guid id, string? password = null, CancellationToken ct = default) =>
        PostAsync<List<ShareEntryRequest>>($"/api/projects/{id}/entries", new AccessRequest(password ?? ""), ct);

    /// <summary>Per published project, what lies under its roots now and was not there when it was published.</summary>
    public List<ProjectAdditionBatch> PendingProjectAdditions()
    {
        var batches = new List<ProjectAdditionBatch>();
        foreach (var project in LocalCopies().Where(p => p.Published))
        {
            var known = project.Entries.Select(e => e.RelativePath).ToHashSet(PathCase);
            var added = LocalFiles.List(project).Where(e => !known.Contains(e.RelativePath)).ToList();
            if (added.Count > 0) batches.Add(new(new Guid(MD5.HashData(Encoding.UTF8.GetBytes(project.Id + string.Join("\n", added.Select(e => e.RelativePath))))), project.Id, project.Name, added));
        }
        return batches;
    }

    /// <summary>
    /// Publishes the chosen entries of a batch and excludes the others from the project, so they are
    /// not offered again; an empty choice ignores the whole batch.
    /// </summary>
    public async Task ResolveProjectAdditionsAsync(Guid batchId, IEnumerable<string> selected, IProgress<ProjectPublicationProgress>? progress = null, CancellationToken ct = default)
    {
        var batch = PendingProjectAdditions().FirstOrDefault(b => b.Id == batchId) ?? throw new ClientException("NewFilesChanged");
        var chosen = selected.ToList();
        bool Chosen(string path) => chosen.Any(c => PathCase.Equals(c, path) || c.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase));
        bool Declined(ShareEntryRequest e) => !Chosen(e.RelativePath);
        var project = Local(batch.ProjectId);
        var known = project.Entries.Select(e => e.RelativePath).ToHashSet(PathCase);
        project.ExcludedPaths = [.. project.ExcludedPaths, .. batch.Entries.Where(e => Declined(e)
            && !batch.Entries.Any(d => d.IsDirectory && Declined(d) && e.RelativePath.StartsWith(d.RelativePath + "/", StringComparison.OrdinalIgnoreCase))).Select(e => e.RelativePath)];
        ProjectsSaved();
        if (chosen.Count > 0) await PublishAsync(project, path => known.Contains(path) || Chosen(path), progress, ct);
    }

    /// <summary>Takes the coordinator's newer settings of a local project.</summary>
    ProjectSettings Absorb(ProjectSettings s)
    {
        lock (projectGate)
            if (State.Projects.FirstOrDefault(p => p.Id == s.Id) is not { } p || p.Version == s.Version) return s;
            else
            {
                p.Name = s.Name; p.Audience = s.Audience; p.PublicPermissions = s.PublicPermissions; p.RequiresPassword = s.RequiresPassword; p.Published = s.IsEnabled;
                p.Version = s.Version; p.BrowserLinkId = s.BrowserLinkId; p.ExcludedPaths = s.ExcludedPaths;
                p.Grants = [.. s.Grants.Where(g => !g.FromGroup)];
            }
        ProjectsSaved();
        return s;
    }

    /// <summary>A project changed on the coordinator: a local one takes its settings (another device may have edited it).</summary>
    partial void OnHubProjects(HubConnection hub) => hub.On<Guid>(Protocol.ProjectsChanged, async id =>
    {
        try { if (LocalCopies().Any(p => p.Id == id)) foreach (var s in await OwnedProjectsAsync()) if (s.Id == id) Absorb(s); }
        catch (Exception e) when (e is HttpRequestException or ClientException) { }
        OnProjectsChanged();
    });
}
