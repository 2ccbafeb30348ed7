using System.Security.Cryptography;
using Qs.Client;
using Qs.Installer.Core;

namespace Bravebex.Tests;

public class ClientUpdateTests : IAsyncLifetime
{
    private readonly string releases = Directory.CreateTempSubdirectory("releases").FullName;
    private StandIn site = null!;

    public async Task InitializeAsync()
    {
        // The feed offers revision 5, and the 12-byte text "release five" is the file whose size
        // the monitor reports.
        File.WriteAllText(Path.Combine(releases, "release.json"), """{"version":"1.5.0","revision":5}""");
        File.WriteAllText(Path.Combine(releases, "windows-x64.exe"), "release five");
        // Args must be set before InitializeAsync so that the site starts with this releases
        // folder.
        site = new StandIn { Args = ["--Releases", releases] };
        await site.InitializeAsync();
    }

    public Task DisposeAsync() => site.DisposeAsync();

    /// <summary>
    /// A monitor for a windows x64 installation at version "1.0" and the given revision; without an
    /// explicit data folder it gets a fresh empty one.
    /// </summary>
    private ClientUpdateMonitor Monitor(long revision, string? url = null, string? data = null) =>
        new(ClientUpdateMonitor.CreateHttpClient(), new Uri(url ?? site.Url), new ClientInstallation("windows", "x64", "1.0", revision), data ?? Folder());

    [Fact]
    public async Task OnlyALaterRevisionIsOfferedAndDownloadedWhenItsHashMatches()
    {
        // A new installation's data folder does not exist yet.
        var monitor = Monitor(4, data: Path.Combine(Folder(), "new"));
        // Changed fires once for the check that finds the update.
        var changed = 0;
        monitor.Changed += () => changed++;
        Assert.True(await monitor.CheckAsync(true));
        var update = monitor.Available!;
        Assert.Equal(("1.5.0", 5L, 12L, 1), (update.Version, update.Revision, update.Bytes, changed));
        // Revision 5 equals the feed and 6 is later, so neither is offered an update.
        foreach (var revision in new[] { 5L, 6L })
        {
            var current = Monitor(revision);
            Assert.True(await current.CheckAsync(true));
            Assert.Null(current.Available);
        }

        using var http = new HttpClient();
        var cache = Folder();
        var path = await ClientUpdateDownload.DownloadAsync(http, update, cache, null, default);
        Assert.Equal("release five", File.ReadAllText(path));
        File.Delete(path);
        // A hash that does not match the file is refused with UpdateVerificationFailed.
        var refused = await Assert.ThrowsAsync<ClientException>(() => ClientUpdateDownload.DownloadAsync(http, update with { Sha256 = new string('0', 64) }, cache, null, default));
        Assert.Equal("UpdateVerificationFailed", refused.Code);
        // The cache is empty because the first file was deleted and the refused download kept
        // nothing.
        Assert.Empty(Directory.GetFiles(cache));
    }

    [Fact]
    public async Task AnUnreachableFeedFailsTheCheckUnlessARecentFetchIsSaved()
    {
        var data = Folder();
        Assert.True(await Monitor(4, data: data).CheckAsync(true));
        // This monitor shares the folder where the first check saved its fetch, but its feed
        // address is unreachable.
        var offline = Monitor(4, "http://127.0.0.1:1/", data);
        // A forced check ignores the saved fetch and fails, while the unforced one below uses it
        // and offers revision 5.
        Assert.False(await offline.CheckAsync(true));
        Assert.Null(offline.Available);
        Assert.True(await offline.CheckAsync());
        Assert.Equal(5, offline.Available!.Revision);
        // A fresh data folder has no saved fetch, so an unreachable feed fails even the unforced
        // check.
        Assert.False(await Monitor(4, "http://127.0.0.1:1/").CheckAsync());
    }

    /// <summary>
    /// Counts calls to Apply and Restore; with fail set, Apply throws after it has counted.
    /// </summary>
    private sealed class Integration(bool fail) : IInstallIntegration
    {
        public int Applied, Restored;
        public void Apply() { Applied++; if (fail) throw new IOException("integration"); }
        public void Restore() => Restored++;
    }

    private static string Folder() => Directory.CreateTempSubdirectory("update").FullName;

    [Fact]
    public void ApplyReplacesTheTargetAndPutsItBackWhenTheIntegrationFails()
    {
        var dir = Folder();
        string target = Path.Combine(dir, "client.exe"), executable = Path.Combine(dir, "new.exe");
        File.WriteAllText(target, "old");
        File.WriteAllText(executable, "new build");
        // The 9 bytes match "new build", and the hash is taken from the file itself.
        var package = new ClientPackage("2.0", 2, "x64", 9, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(executable))));

        var failing = new Integration(true);
        Assert.Throws<IOException>(() => ClientReplacement.Apply(target, executable, package, failing));
        Assert.Equal("old", File.ReadAllText(target));
        // Apply was tried once and Restore ran once, leaving the old target in place.
        Assert.Equal((1, 1), (failing.Applied, failing.Restored));

        // Declaring 8 bytes for the 9-byte file is refused with InvalidDataException, and the
        // target stays unchanged.
        Assert.Throws<InvalidDataException>(() => ClientReplacement.Apply(target, executable, package with { Bytes = 8 }, new Integration(false)));
        // A bare file name with no directory is refused as a target.
        Assert.Throws<InvalidDataException>(() => ClientReplacement.ValidateTarget("client.exe"));
        Assert.Equal("old", File.ReadAllText(target));

        var working = new Integration(false);
        ClientReplacement.Apply(target, executable, package, working);
        Assert.Equal("new build", File.ReadAllText(target));
        Assert.Equal((1, 0), (working.Applied, working.Restored));
        // Only the target and the source file remain, so no backup or temporary file is left in
        // the folder.
        Assert.Equal(2, Directory.GetFiles(dir).Length);
    }

    [Fact]
    public void CleanCacheRemovesOnlyOldDownloads()
    {
        var dir = Folder();
        string old = Path.Combine(dir, "old.exe"), recent = Path.Combine(dir, "recent.exe");
        File.WriteAllText(old, "a");
        File.WriteAllText(recent, "b");
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-2));
        ClientUpdateDownload.CleanCache(dir, DateTime.UtcNow);
        // Cleaning a folder that does not exist must not throw.
        ClientUpdateDownload.CleanCache(Path.Combine(dir, "missing"), DateTime.UtcNow);
        Assert.Equal([recent], Directory.GetFiles(dir));
    }
}
