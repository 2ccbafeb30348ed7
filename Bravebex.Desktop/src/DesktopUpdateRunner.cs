/*
 * Lets the running executable, started with "--apply-update" and a plan path, replace another
 * running copy of the application once that copy exits. StartInfo builds the hidden launch for
 * this mode. TryRun reads and checks the plan, confirms the parent process is still the target,
 * signals readiness through a ".ready" file, and waits for the parent to exit. It then calls
 * ClientReplacement.Apply with an UpdateRegistration that updates the registry version. The
 * outcome goes to a ".result" file, and after the wait the target is relaunched with its saved
 * arguments.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;
using Qs.Installer.Core;

namespace Bravebex.Desktop;

internal static class DesktopUpdateRunner
{
    /// <summary>
    /// Per-user uninstall subkey whose DisplayVersion UpdateRegistration rewrites.
    /// </summary>
    private const string UninstallKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{DD899340-1AA2-4D9F-BDE9-58B8D07BB779}_is1";

    /// <summary>
    /// ArgumentList passes the plan path as one argument even if it has spaces; TryRun accepts it
    /// only if it equals the executable path plus ".json".
    /// </summary>
    internal static ProcessStartInfo StartInfo(string executable, string plan) => new(executable)
    {
        UseShellExecute = false,
        CreateNoWindow = true,
        WindowStyle = ProcessWindowStyle.Hidden,
        WorkingDirectory = Path.GetDirectoryName(executable)!,
        ArgumentList = { "--apply-update", plan }
    };

    /// <summary>
    /// Returns false only when the first argument is not "--apply-update", so the caller can start
    /// normally; otherwise returns true, with result 0 on success and 1 on any failure.
    /// </summary>
    internal static bool TryRun(string[] args, out int result)
    {
        result = 0;
        if (args.Length == 0 || args[0] != "--apply-update") return false;

        DesktopUpdatePlan? plan = null;
        var mustRestart = false;
        var updated = false;
        var planPath = "";
        try
        {
            // With any argument count other than two, planPath stays empty, which fails the check
            // below and also suppresses the result file.
            planPath = args.Length == 2 ? Path.GetFullPath(args[1]) : "";
            var executable = Environment.ProcessPath ?? throw new IOException("No executable path.");
            // For "C:\App\X.exe" the plan must be "C:\App\X.exe.json" and at most 16384 bytes.
            if (planPath != executable + ".json" || new FileInfo(planPath).Length > 16 * 1024)
                throw new InvalidDataException("Invalid update plan.");
            plan = JsonSerializer.Deserialize<DesktopUpdatePlan>(File.ReadAllText(planPath)) ??
                throw new InvalidDataException("Invalid update plan.");
            // Architecture is compared in lowercase, so a package must say e.g. "x64" to match an
            // X64 process.
            if (plan.ParentId == Environment.ProcessId || plan.RestartArguments is null || plan.RestartArguments.Length > 16 ||
                plan.Package.Architecture != RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant())
                throw new InvalidDataException("Invalid update process.");
            ClientReplacement.ValidateTarget(plan.Target);
            ClientReplacement.Verify(executable, plan.Package);
            using var parent = Process.GetProcessById(plan.ParentId);
            // Start time and main module path together reject a process ID reused by an unrelated
            // process.
            if (parent.StartTime.ToUniversalTime().Ticks != plan.ParentStartedUtcTicks ||
                !string.Equals(parent.MainModule?.FileName, Path.GetFullPath(plan.Target), StringComparison.OrdinalIgnoreCase))
                throw new IOException("The original application has changed.");
            var directory = Path.GetDirectoryName(plan.Target)!;
            // Creating and auto-deleting a throwaway file proves the target directory is writable
            // before readiness is signalled.
            var probe = Path.Combine(directory, ".quickshare-update-" + Guid.NewGuid().ToString("N"));
            using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { }
            // Written only after every check passes, telling the parent it may exit.
            File.WriteAllText(planPath + ".ready", "ready");
            if (!parent.WaitForExit(120000)) throw new IOException("Application did not exit in time.");
            // From here on the target is relaunched even if Apply throws.
            mustRestart = true;
            ClientReplacement.Apply(plan.Target, executable, plan.Package,
                new UpdateRegistration(plan.Target, plan.Package.Version));
            updated = true;
        }
        catch (Exception)
        {
            result = 1;
        }
        finally
        {
            // Written whenever a plan path was resolved; write errors are ignored so the restart
            // still runs.
            if (planPath.Length > 0)
                try { File.WriteAllText(planPath + ".result", updated ? "updated" : "failed"); }
                catch (Exception) { }
            if (mustRestart && plan is not null)
            {
                try
                {
                    var restart = new ProcessStartInfo(plan.Target)
                    {
                        UseShellExecute = false,
                        WorkingDirectory = Path.GetDirectoryName(plan.Target)!
                    };
                    foreach (var argument in plan.RestartArguments!) restart.ArgumentList.Add(argument);
                    // Tells the relaunched application that the update did not apply.
                    if (!updated) restart.ArgumentList.Add("--update-failed");
                    Process.Start(restart)?.Dispose();
                }
                catch (Exception) { result = 1; }
            }
        }
        return true;
    }

    /// <summary>
    /// Apply saves each changed view's old DisplayVersion in previous, so Restore reverts only the
    /// views Apply touched.
    /// </summary>
    private sealed class UpdateRegistration : IInstallIntegration
    {
        private string target;
        private string version;
        private readonly List<(RegistryView View, object? Value)> previous;
        public UpdateRegistration(string target, string version) { this.target = target; this.version = version; previous = []; }
        public void Apply()
        {
            // A 64-bit system has separate 64-bit and 32-bit registry views, and both are checked.
            foreach (var view in Environment.Is64BitOperatingSystem ?
                         new[] { RegistryView.Registry64, RegistryView.Registry32 } :
                         new[] { RegistryView.Registry32 })
            using (var root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view))
            using (var key = root.OpenSubKey(UninstallKey, true))
            {
                // Skips a view whose key is missing or whose InstallLocation plus "QuickShare.exe"
                // does not resolve to the target.
                if (key?.GetValue("InstallLocation") is not string location ||
                    !Path.GetFullPath(Path.Combine(location, "QuickShare.exe"))
                        .Equals(Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                    continue;
                previous.Add((view, key.GetValue("DisplayVersion")));
                key.SetValue("DisplayVersion", version);
            }
        }
        public void Restore()
        {
            foreach (var item in previous)
            using (var root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, item.View))
            using (var key = root.OpenSubKey(UninstallKey, true))
            {
                // A null saved value means none existed before, so the value is deleted instead of
                // set.
                if (item.Value is null) { key?.DeleteValue("DisplayVersion", false); continue; }
                key?.SetValue("DisplayVersion", item.Value);
            }
        }
    }
}
