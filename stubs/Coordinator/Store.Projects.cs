// Part of the coordinator stand-in (see Program.cs): projects with their settings, passwords and entries, access links and access groups.
using System.Security.Cryptography;
using Bravebex.Contracts;
using Microsoft.AspNetCore.SignalR;

namespace Bravebex.Coordinator;

/// <summary>A published project: its settings (direct grants only), owner, catalogue, password and links.</summary>
public sealed class Project
{
    public string OwnerId = "";
    public ProjectSettings Settings = null!;
    public List<ShareEntryRequest> Entries = [];
    public byte[]? PasswordHash;
    public readonly byte[] Salt = RandomNumberGenerator.GetBytes(16);
    public readonly List<AccessLinkInfo> Links = [];
    public Guid Id => Settings.Id;
}

/// <summary>An owner's named set of users that projects can grant permissions to at once.</summary>
public sealed class AccessGroup { public Guid Id = Guid.NewGuid(); public string OwnerId = "", Name = ""; public readonly HashSet<string> Members = []; }

public sealed partial class Store
{
    public readonly Dictionary<Guid, Project> Projects = [];
    public readonly Dictionary<Guid, AccessGroup> Groups = [];
    const SharePermission All = SharePermission.Download | SharePermission.Upload | SharePermission.Delete;

    public static bool Excluded(string path, IEnumerable<string> excluded) => excluded.Any(x => path.Equals(x, StringComparison.OrdinalIgnoreCase) || path.StartsWith(x + "/", StringComparison.OrdinalIgnoreCase));

    /// <summary>The signed-in owner's project, refused to anyone else; with a version, refused when stale.</summary>
    public Project Owned(User me, Guid id, long? version = null)
    {
        lock (Gate)
        {
            if (!Projects.TryGetValue(id, out var p)) throw new ApiFailure("ProjectNotFound", 404);
            if (p.OwnerId != me.Id) throw new ApiFailure("NotProjectOwner", 403);
            return version is null || version == p.Settings.Version ? p : throw new ApiFailure("ProjectVersionConflict", 409);
        }
    }

    /// <summary>What a user may do with a project: everything for its owner, else the public, direct and group permissions of an enabled one.</summary>
    public SharePermission Allowed(Project p, User? user)
    {
        lock (Gate)
        {
            if (user?.Id == p.OwnerId) return All;
            if (!p.Settings.IsEnabled) return SharePermission.None;
            var allowed = p.Settings.Audience == ShareAudience.Everyone ? p.Settings.PublicPermissions : SharePermission.None;
            if (user is null) return allowed;
            foreach (var g in p.Settings.Grants) if (g.UserId == user.Id) allowed |= g.Permissions;
            foreach (var g in p.Settings.Groups) if (Groups.TryGetValue(g.GroupId, out var group) && group.Members.Contains(user.Id)) allowed |= g.Permissions;
            return allowed;
        }
    }

    /// <summary>Whether a user sees the project at all: its owner, or anyone when it is public, or a user with a permission.</summary>
    public bool Visible(Project p, User? user) => user?.Id == p.OwnerId || p.Settings.IsEnabled && (p.Settings.Audience == ShareAudience.Everyone || Allowed(p, user) != SharePermission.None);

    public bool PasswordOk(Project p, User? user, string? password) => user?.Id == p.OwnerId || p.PasswordHash is null
        || password is { Length: > 0 } && CryptographicOperations.FixedTimeEquals(p.PasswordHash, Rfc2898DeriveBytes.Pbkdf2(password, p.Salt, 10000, HashAlgorithmName.SHA256, 32));

    public void SetPassword(Project p, string? password) { lock (Gate) p.PasswordHash = password is { Length: > 0 } ? Rfc2898DeriveBytes.Pbkdf2(password, p.Salt, 10000, HashAlgorithmName.SHA256, 32) : null; }

    /// <summary>The settings as the owner sees them: current user names, live groups, and the grants that groups give.</summary>
    public ProjectSettings View(Project p)
    {
        lock (Gate)
        {
            var groups = p.Settings.Groups.Where(g => Groups.ContainsKey(g.GroupId)).ToList();
            return p.Settings with
            {
                RequiresPassword = p.PasswordHash is not null, Groups = groups,
                Grants = [.. p.Settings.Grants.Select(g => g with { UserName = ById(g.UserId)?.Name ?? g.UserName }),
                    .. groups.SelectMany(g => Groups[g.GroupId].Members.Select(m => new ProjectGrant(m, "", g.Permissions) { UserName = ById(m)?.Name ?? "", FromGroup = true }))],
            };
        }
    }

    /// <summary>Applies a change as the next version and tells every client that the project changed.</summary>
    public ProjectSettings Changed(Project p, Func<ProjectSettings, ProjectSettings> change)
    {
        lock (Gate) p.Settings = change(p.Settings) with { Version = p.Settings.Version + 1, Stamp = Stamp() };
        ProjectChanged(p.Id);
        return View(p);
    }
    public void ProjectChanged(Guid id) => _ = Hub.Clients.All.SendAsync(Protocol.ProjectsChanged, id);

    /// <summary>Direct grants of existing users; group-derived ones are dropped.</summary>
    public List<ProjectGrant> Grants(IEnumerable<UserPermissionRequest>? requests) => [.. (requests ?? []).Where(r => !r.FromGroup)
        .Select(r => ById(r.UserId) is { } u ? new ProjectGrant(u.Id, "", r.Permissions) { UserName = u.Name } : throw new ApiFailure("UserNotFound", 404))];

    public static AccessLinkInfo Live(AccessLinkInfo l) => l with { IsEnabled = (l.ExpiresAtUtc is null || l.ExpiresAtUtc > DateTime.UtcNow) && (l.DownloadLimit is null || l.DownloadsStarted < l.DownloadLimit) };

    public AccessGroup OwnedGroup(User me, Guid id) { lock (Gate) return Groups.TryGetValue(id, out var g) && g.OwnerId == me.Id ? g : throw new ApiFailure("GroupNotFound", 404); }
    public AccessGroupInfo Info(AccessGroup g) { lock (Gate) return new(g.Id, g.Name, [.. g.Members.Select(m => new ResolvedUser(m, ById(m)?.Name)).OrderBy(u => u.UserName)]); }
}
