using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Bravebex.Contracts;

namespace Qs.Client;

/// <summary>
/// One of this device's projects: its roots on disk and the settings it is published with. The
/// engine never changes a list in place, so a snapshot's shallow copy stays as it was taken.
/// </summary>
public sealed record LocalProject
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public List<LocalRoot> Roots { get; set; } = [];
    public ShareAudience Audience { get; set; }
    public SharePermission PublicPermissions { get; set; } = SharePermission.Download;
    public bool RequiresPassword { get; set; }
    /// <summary>A new password not yet sent to the coordinator; the next publish sends and forgets it.</summary>
    public string? Password { get; set; }
    /// <summary>Direct grants with the user's name (never <see cref="ProjectGrant.FromGroup"/>).</summary>
    public List<ProjectGrant> Grants { get; set; } = [];
    /// <summary>Wire paths (alias/relative, '/'-separated) that are never published nor served.</summary>
    public List<string> ExcludedPaths { get; set; } = [];
    public bool Published { get; set; }
    /// <summary>The coordinator's version of the settings, echoed back with each edit.</summary>
    public long Version { get; set; }
    public Guid? BrowserLinkId { get; set; }
    /// <summary>The catalogue as last published, with sizes and SHA-256.</summary>
    public List<ShareEntryRequest> Entries { get; set; } = [];
}

/// <summary>A file or folder of a project; <see cref="Alias"/> is its single-segment name on the wire.</summary>
public sealed record LocalRoot(string Path, string Alias, bool IsDirectory);

/// <summary>What a project's editor saves; a new <see cref="Id"/> creates the project.</summary>
public sealed record LocalProjectSettings(Guid Id, string Name, List<LocalRoot> Roots, ShareAudience Audience, SharePermission PublicPermissions,
    string PasswordAction, string? Password, List<ProjectGrant> Grants, List<string> ExcludedPaths);

/// <summary>A user's permissions as a grants grid edits them.</summary>
public sealed class LocalGrant
{
    public string UserId { get; set; } = "";
    public string UserName { get; set; } = "";
    public bool Download { get; set; }
    public bool Upload { get; set; }
    public bool Delete { get; set; }
    /// <summary>Delete implies Download.</summary>
    public SharePermission Permissions => (Download || Delete ? SharePermission.Download : SharePermission.None) | (Upload ? SharePermission.Upload : SharePermission.None) | (Delete ? SharePermission.Delete : SharePermission.None);
}

/// <summary>Files found under a published root after it was published, waiting for the owner's choice.</summary>
public sealed record ProjectAdditionBatch(Guid Id, Guid ProjectId, string ProjectName, List<ShareEntryRequest> Entries);

/// <summary>What a publish is doing: a stage text key and, while cataloguing, how far it has come.</summary>
public sealed record ProjectPublicationProgress(string StageKey, CatalogProgress? Catalog = null);
public sealed record CatalogProgress(string RelativePath, long ProcessedBytes, long TotalBytes, int CompletedFiles, int TotalFiles);

/// <summary>The password choices of a project's editor; the first keeps what there is.</summary>
public sealed record ProjectPasswordOption(string Action, string LabelKey)
{
    public static ProjectPasswordOption[] For(bool requiresPassword) => requiresPassword
        ? [new("keep", "PasswordKeep"), new("set", "PasswordChange"), new("clear", "PasswordRemove")]
        : [new("keep", "PasswordNone"), new("set", "PasswordSet")];
}

public sealed partial class ClientState
{
    public List<LocalProject> Projects { get; set; } = [];
}

/// <summary>What the main window shows at one moment; each area adds its members in its own file.</summary>
public sealed partial class ClientSnapshot
{
    public IReadOnlyList<LocalProject> Projects { get; internal set; } = [];
}

/// <summary>The rules between local paths and wire paths.</summary>
public static class LocalFiles
{
    static readonly StringComparison Case = StringComparison.OrdinalIgnoreCase;

    /// <summary>Refuses a path that is, or lies under, a symbolic link or junction.</summary>
    public static void RejectLinks(string path)
    {
        for (var p = Path.GetFullPath(path); !string.IsNullOrEmpty(p); p = Path.GetDirectoryName(p))
            if ((File.Exists(p) || Directory.Exists(p)) && File.GetAttributes(p).HasFlag(FileAttributes.ReparsePoint)) throw new ClientException("LinksNotAllowed");
    }

    /// <summary>Whether <paramref name="path"/> lies strictly inside <paramref name="root"/>.</summary>
    public static bool Within(string path, string root) =>
        Path.GetFullPath(path).StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar, Case);

    /// <summary>A relative, '/'-separated NFC path whose every segment is a valid file name.</summary>
    public static bool SafeWirePath(string? path) => !string.IsNullOrEmpty(path) && path.Length <= 1024 && path.IsNormalized(NormalizationForm.FormC)
        && path.Split('/').All(s => s.Length > 0 && s is not "." and not ".." && !s.EndsWith(' ') && !s.EndsWith('.') && s.All(c => c >= ' ' && !"\\:*?\"<>|".Contains(c)));

    public static bool Excluded(string wirePath, IEnumerable<string> excluded) => excluded.Any(x => wirePath.Equals(x, Case) || wirePath.StartsWith(x + "/", Case));

    /// <summary>A new root for a file or folder, named by it and unique among <paramref name="others"/>.</summary>
    public static LocalRoot Root(string path, IEnumerable<LocalRoot> others)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        RejectLinks(full);
        var directory = Directory.Exists(full);
        if (!directory && !File.Exists(full)) throw new ClientException("PathNotFound");
        var name = Path.GetFileName(full).Normalize(NormalizationForm.FormC);
        if (!SafeWirePath(name)) name = "root";
        var alias = name;
        for (var i = 2; others.Any(r => r.Alias.Equals(alias, Case)); i++) alias = $"{name} ({i})";
        return new(full, alias, directory);
    }

    /// <summary>
    /// The local path of a project's wire path: inside one of its roots and not excluded, else
    /// refused. The path need not exist (an upload's destination).
    /// </summary>
    public static string Resolve(LocalProject project, string wirePath)
    {
        if (!SafeWirePath(wirePath)) throw new ClientException("InvalidPath");
        if (Excluded(wirePath, project.ExcludedPaths)) throw new ClientException("PathExcluded");
        var slash = wirePath.IndexOf('/');
        var root = project.Roots.FirstOrDefault(r => r.Alias.Equals(slash < 0 ? wirePath : wirePath[..slash], Case)) ?? throw new ClientException("PathOutsideProject");
        if (slash < 0) { RejectLinks(root.Path); return Path.GetFullPath(root.Path); }
        var full = Path.GetFullPath(Path.Combine(root.Path, wirePath[(slash + 1)..].Replace('/', Path.DirectorySeparatorChar)));
        if (!root.IsDirectory || !Within(full, root.Path)) throw new ClientException("PathOutsideProject");
        RejectLinks(File.Exists(full) || Directory.Exists(full) ? full : Path.GetDirectoryName(full)!);
        return full;
    }

    /// <summary>Every entry under the project's roots as it is on disk now (no hashes), less the excluded ones.</summary>
    public static List<ShareEntryRequest> List(LocalProject project)
    {
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint | FileAttributes.System };
        var list = new List<ShareEntryRequest>();
        foreach (var root in project.Roots)
            if (!root.IsDirectory && File.Exists(root.Path)) list.Add(new(root.Alias, false, new FileInfo(root.Path).Length));
            else if (root.IsDirectory && Directory.Exists(root.Path))
            {
                list.Add(new(root.Alias, true, 0));
                foreach (var item in new DirectoryInfo(root.Path).EnumerateFileSystemInfos("*", options))
                    list.Add(new(root.Alias + "/" + Path.GetRelativePath(root.Path, item.FullName).Replace(Path.DirectorySeparatorChar, '/').Normalize(NormalizationForm.FormC),
                        item is DirectoryInfo, item is FileInfo f ? f.Length : 0));
            }
        return [.. list.Where(e => SafeWirePath(e.RelativePath) && !Excluded(e.RelativePath, project.ExcludedPaths))];
    }

    /// <summary>
    /// The entries with SHA-256 for files, keeping only those <paramref name="keep"/> takes; reports
    /// progress and stops when cancelled.
    /// </summary>
    public static async Task<List<ShareEntryRequest>> CatalogAsync(LocalProject project, Func<string, bool>? keep, IProgress<ProjectPublicationProgress>? progress, CancellationToken ct)
    {
        var entries = List(project).Where(e => keep?.Invoke(e.RelativePath) != false).ToList();
        var files = entries.Count(e => !e.IsDirectory);
        long total = entries.Sum(e => e.Size), done = 0; var completed = 0;
        var buffer = new byte[1 << 20];
        for (var i = 0; i < entries.Count; i++)
        {
            if (entries[i].IsDirectory) continue;
            var path = entries[i].RelativePath;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var stream = new FileStream(Resolve(project, path), FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1, true))
                for (int n; (n = await stream.ReadAsync(buffer, ct)) > 0;)
                {
                    hash.AppendData(buffer, 0, n); done += n;
                    progress?.Report(new("ProjectPreparing", new(path, done, total, completed, files)));
                }
            entries[i] = entries[i] with { Sha256 = Convert.ToHexStringLower(hash.GetHashAndReset()) };
            progress?.Report(new("ProjectPreparing", new(path, done, total, ++completed, files)));
        }
        return entries;
    }
}

/// <summary>The web address that opens a browser or access link.</summary>
public static class BrowserDownloadProtocol
{
    /// <summary>The website named in the program's metadata, else the local stand-in's.</summary>
    public static string Website { get; set; } = Assembly.GetEntryAssembly()?
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "QuickShareWebsiteUrl")?.Value ?? "http://127.0.0.1:5080";
    public static string Link(Guid id) => $"{Website.TrimEnd('/')}/d/{id:N}";
}

/// <summary>Checks the text fields of the access-link form.</summary>
public static class SharingForms
{
    public static AccessLinkRequest Link(string name, bool download, bool upload, string days, string limit, string folder)
    {
        static int? Number(string text, string code) => string.IsNullOrWhiteSpace(text) ? null : int.TryParse(text.Trim(), out var n) && n > 0 ? n : throw new ClientException(code);
        if (string.IsNullOrWhiteSpace(name)) throw new ClientException("LinkNameRequired");
        if (!download && !upload) throw new ClientException("ChooseLinkPermission");
        folder = folder.Trim().Trim('/');
        if (upload && folder.Length > 0 && !LocalFiles.SafeWirePath(folder)) throw new ClientException("InvalidPath");
        return new(name.Trim(), (download ? SharePermission.Download : SharePermission.None) | (upload ? SharePermission.Upload : SharePermission.None),
            Number(days, "InvalidLinkDays"), Number(limit, "InvalidDownloadLimit"), upload && folder.Length > 0 ? folder : null);
    }
}
