/*
 * Starts the desktop application. The update runner gets the first look at the arguments, and if
 * it handles them the process exits with its code. Otherwise a per-user named mutex allows one
 * instance per Windows user: a second launch sets a named event so the first restores its window
 * from the tray, then exits. The first instance builds the client engine over a state store, which
 * is under local app data or under a smoke-test folder, points it at the service URL from assembly
 * metadata, and shows the main window; OnExit releases the wait registration, event and mutex.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using Qs.Client;
using Bravebex.Core;

namespace Bravebex.Desktop;

public partial class App : Application
{
    /// <summary>
    /// Owned for the whole process lifetime; while it exists, other launches by the same user see
    /// created as false.
    /// </summary>
    Mutex? instance;
    /// <summary>
    /// Named auto-reset event that later launches set, and the thread pool registration that waits
    /// on it.
    /// </summary>
    EventWaitHandle? restore;
    RegisteredWaitHandle? restoreWait;

    /// <summary>
    /// Non-null only when --smoke-test was passed; it then redirects state into a "state"
    /// subfolder.
    /// </summary>
    internal static string? SmokeDirectory { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        // Runs before the mutex is taken, so an update pass never counts as the running instance.
        if (DesktopUpdateRunner.TryRun(e.Args, out int code))
        {
            Shutdown(code);
            return;
        }
        base.OnStartup(e);
        string user = WindowsIdentity.GetCurrent().User!.Value;
        // The user's SID in the name scopes the instance to one account, and the Local prefix
        // limits it to the current session.
        instance = new Mutex(true, "Local\\QuickShare-" + user, out bool created);
        if (!created)
        {
            try
            {
                using EventWaitHandle show = EventWaitHandle.OpenExisting("Local\\QuickShare-show-" + user);
                show.Set();
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                MessageBox.Show(new TextCatalog().Get("AlreadyRunning", "ru"), "QuickShare");
            }
            Shutdown();
            return;
        }
        try
        {
            // For example, "--smoke-test out" gives the full path of "out", while a trailing
            // "--smoke-test" with nothing after it gives a fresh GUID folder under temp.
            int smoke = Array.IndexOf(e.Args, "--smoke-test");
            if (smoke >= 0)
                SmokeDirectory = smoke + 1 < e.Args.Length
                    ? Path.GetFullPath(e.Args[smoke + 1])
                    : Path.Combine(Path.GetTempPath(), "QuickShareSmoke", Guid.NewGuid().ToString("N"));
            string stateDirectory = SmokeDirectory is null
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuickShare")
                : Path.Combine(SmokeDirectory, "state");
            ClientEngine engine = new(new StateStore(stateDirectory, new UserProtector())) { NetworkStatus = new WindowsNetworkStatus() };
            // Single throws if the key is missing or repeated, and the catch below reports that as
            // a state read failure.
            string serviceUrl = typeof(App).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .Single(a => a.Key == "QuickShareServiceUrl").Value!;
            engine.ConfigureDefaultCoordinator(serviceUrl);
            MainWindow window = new(engine, e.Args.Contains("--smoke-test"));
            if (SmokeDirectory is null) window.EnableDesktopShell();
            MainWindow = window;
            window.Show();
            if (e.Args.Contains("--update-failed"))
                Dispatcher.BeginInvoke(new Func<MessageBoxResult>(() => MessageBox.Show(window,
                    new TextCatalog().Get("UpdateInstallFailed", engine.State.Culture), "QuickShare",
                    MessageBoxButton.OK, MessageBoxImage.Error)));
            restore = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\QuickShare-show-" + user);
            // A timeout of -1 waits forever, and executeOnlyOnce set to false keeps the wait
            // re-arming. The callback runs on a pool thread, so the restore is marshalled to the
            // UI dispatcher.
            restoreWait = ThreadPool.RegisterWaitForSingleObject(restore,
                (_, _) => Dispatcher.BeginInvoke(new Action(window.RestoreFromTray)), null, -1, false);
            SessionEnding += (_, _) => window.AllowSystemShutdown();
        }
        catch (Exception)
        {
            // Any failure during setup shows a fixed "ru" message, because the user's culture may
            // not have loaded, and exits with code 1.
            MessageBox.Show(new TextCatalog().Get("StateReadFailed", "ru"), "QuickShare", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The wait is unregistered before its event is disposed.
        restoreWait?.Unregister(null);
        restore?.Dispose();
        instance?.Dispose();
        base.OnExit(e);
    }
}

/// <summary>
/// Encrypts state with DPAPI in CurrentUser scope and no extra entropy, so only the same Windows
/// user can decrypt it.
/// </summary>
internal sealed class UserProtector : IStateProtector
{
    public byte[] Protect(byte[] data) => ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
    public byte[] Unprotect(byte[] data) => ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
}
