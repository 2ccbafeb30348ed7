using System.Security.Cryptography;
using Qs.Client;
using Qs.Installer.Core;

namespace Bravebex.Tests;

public class ClientUpdateTests
{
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
        var package = new ClientPackage("2.0", 2, "x64", 9, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(executable))));

        var failing = new Integration(true);
        Assert.Throws<IOException>(() => ClientReplacement.Apply(target, executable, package, failing));
        Assert.Equal("old", File.ReadAllText(target));
        Assert.Equal((1, 1), (failing.Applied, failing.Restored));

        Assert.Throws<InvalidDataException>(() => ClientReplacement.Apply(target, executable, package with { Bytes = 8 }, new Integration(false)));
        Assert.Throws<InvalidDataException>(() => ClientReplacement.ValidateTarget("client.exe"));
        Assert.Equal("old", File.ReadAllText(target));

        var working = new Integration(false);
        ClientReplacement.Apply(target, executable, package, working);
        Assert.Equal("new build", File.ReadAllText(target));
        Assert.Equal((1, 0), (working.Applied, working.Restored));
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
        ClientUpdateDownload.CleanCache(Path.Combine(dir, "missing"), DateTime.UtcNow);
        Assert.Equal([recent], Directory.GetFiles(dir));
    }
}
