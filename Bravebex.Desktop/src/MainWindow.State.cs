/*
 * Holds the main window's shared state and runs the client self-update flow, and also switches the
 * window between its sign-in size and its signed-in size. InitializeUpdates creates the update
 * monitor only for a real App run, then builds the menu item and the hidden update button.
 * StartUpdateChecks starts periodic checks, and the monitor's Changed events are marshalled to the
 * dispatcher before RenderUpdate redraws the button. ShowUpdate opens a modal prompt that calls
 * InstallUpdateAsync. That method downloads the package, writes a plan file, starts a helper and
 * waits for its ready marker before exiting. The Closed handler cancels and disposes the update
 * objects.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Qs.Client;
using Bravebex.Contracts;
using Shapes = System.Windows.Shapes;

namespace Bravebex.Desktop;

public sealed partial class MainWindow
{
    private readonly ClientEngine engine;
    private readonly Ui ui;
    private readonly TextBox server;
    private readonly TextBox userName;
    private readonly PasswordBox password;
    private readonly PasswordBox projectPassword;
    private readonly TextBox uploadPath;
    private readonly TextBlock connection;
    private readonly ProgressBar operationProgress;
    private readonly DataGrid local;
    private readonly ObservableCollection<ProjectRow> projectRows;
    private readonly DataGrid remote;
    private readonly DataGrid files;
    private readonly DataGrid jobs;
    private readonly TabControl tabs;
    private readonly StackPanel loginPanel;
    private readonly StackPanel restorePanel;
    private readonly TextBlock restoreStatus;
    private readonly CoordinatorStatusMonitor coordinatorMonitor;
    private readonly System.Windows.Threading.DispatcherTimer connectionTimer;
    private readonly CancellationTokenSource connectionCancellation;
    private Task? connectionTask;
    private DateTime nextRestore;
    private bool restoringSession;
    private string? restoreError;
    private readonly Grid accountPanel;
    private readonly Button loginButton;
    private readonly ComboBox presenceSelector;
    private readonly Shapes.Ellipse coordinatorLamp;
    private readonly Shapes.Ellipse presenceLamp;
    private readonly TextBlock coordinatorStatus;
    private readonly TextBlock sharingStatus;
    private readonly TextBlock activitySummary;
    private readonly DataGrid activityGrid;
    private readonly TextBlock activityEmpty;
    private readonly Grid overview;
    private bool updatingPresence;
    private bool accountActionPending;
    private bool wasAuthenticated;
    private List<ShareEntryRequest>? manifest;
    private Guid? manifestProject;
    private Guid? uploadProject;
    private int remoteGeneration;
    private int browseGeneration;
    private bool replacingRemoteRows;
    /// <summary>
    /// These buttons are initialised with null!, so each must be assigned before its first use;
    /// updateButton is assigned in InitializeUpdates, which therefore has to run before
    /// RenderUpdate.
    /// </summary>
    private Button editProjectButton = null!;
    private Button publishButton = null!;
    private Button unpublishButton = null!;
    private Button deleteProjectsButton = null!;
    private Button enableBrowserLinkButton = null!;
    private Button disableBrowserLinkButton = null!;
    private Button copyBrowserLinkButton = null!;
    private Button downloadSelectedButton = null!;
    private Button downloadAllButton = null!;
    private Button deleteRemoteButton = null!;
    private Button uploadFolderButton = null!;
    private Button uploadButton = null!;
    private Button pauseJobButton = null!;
    private Button resumeJobButton = null!;
    private Button cancelJobButton = null!;
    private bool closing;
    private bool exiting;
    private ClientUpdateMonitor? updates;
    private HttpClient? updateHttp;
    private CancellationTokenSource? updateLifetime;
    private System.Windows.Threading.DispatcherTimer? updateTimer;
    private Button updateButton = null!;
    private bool checkingForUpdates;
    private bool installingUpdate;
    private bool windowSizeInitialized;
    /// <summary>
    /// signedInBounds and signedInState keep the signed-in window's normal bounds and state while
    /// the smaller sign-in layout is shown.
    /// </summary>
    private Rect signedInBounds;
    private WindowState signedInState;
    private DesktopShell? shell;
    private readonly ChatPanel chat;
    private readonly ProfilePanel profilePage;
    private ProjectWindow? projectEditor;
    /// <summary>
    /// Open project editors, keyed by project id; ShowUpdate refuses to install while any of them
    /// is visible.
    /// </summary>
    private readonly Dictionary<Guid, ProjectWindow> projectEditors = [];
    private bool refreshingRemote;
    private bool reviewingNewFiles;
    private readonly HashSet<Guid> shownAdditionBatches = [];
    private readonly DataGrid subscriptions;
    private Button subscribeProject = null!;
    private Button unsubscribeProject = null!;
    private Button closeTrackedProject = null!;
    private string? trackingSignature;

    private void InitializeUpdates(StackPanel top, ContextMenu menu, bool smokeTest)
    {
        // Reads assembly metadata by name; the null-forgiving operator hands the value straight to
        // the Uri, version and revision arguments below.
        var setting = (string name) => AssemblyMetadata(name)!;
        // Outside smoke tests and non-App hosts, updates stays null, so the menu item is disabled
        // and the update button never becomes visible.
        if (!smokeTest && System.Windows.Application.Current is App)
        {
            // The cache folder is pruned with the current UTC time before the monitor or any
            // download writes into it.
            ClientUpdateDownload.CleanCache(Path.Combine(engine.DataDirectory, "updates"), DateTime.UtcNow);
            updateHttp = ClientUpdateMonitor.CreateHttpClient();
            updates = new ClientUpdateMonitor(updateHttp,
                new Uri(setting("QuickShareWebsiteUrl")),
                new ClientInstallation("windows", System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant(),
                    setting("QuickShareClientVersion"), long.Parse(setting("QuickShareReleaseRevision"))),
                engine.DataDirectory);
            updates.Changed += UpdatesChanged;
        }

        var check = new MenuItem { Name = "CheckUpdatesMenuItem", IsEnabled = updates is not null };
        ui.Text("CheckForUpdates", value => check.Header = value);
        check.Click += async (_, _) =>
        {
            if (updates is not null)
            {
                // true marks this as a user-requested check; the "no update" message is shown only
                // when the check finds nothing, and a failed check says so.
                if (!await updates.CheckAsync(true))
                    System.Windows.MessageBox.Show(this, ui.T("UpdateCheckFailed"), "QuickShare", MessageBoxButton.OK, MessageBoxImage.Information);
                else if (updates.Available is null)
                    System.Windows.MessageBox.Show(this, ui.T("NoUpdateAvailable"), "QuickShare", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        };
        menu.Items.Add(check);
        updateButton = new Button
        {
            Name = "ClientUpdateButton",
            Content = "↓",
            FontSize = 23,
            MinWidth = 42,
            Padding = new Thickness(10, 2, 10, 2),
            Margin = new Thickness(0, 0, 8, 0),
            Visibility = Visibility.Collapsed,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = ThemeManager.Get("AccentTextBrush")
        };
        updateButton.Click += (_, _) => ShowUpdate();
        ui.OnRefresh(RenderUpdate);
        // Order matters here: cancel the lifetime token first so in-flight checks stop, stop the
        // timer, dispose the monitor before the HttpClient it was built with, and dispose the
        // token source last.
        Closed += (_, _) =>
        {
            updateLifetime?.Cancel();
            updateTimer?.Stop();
            updates?.Dispose();
            updateHttp?.Dispose();
            updateLifetime?.Dispose();
        };
    }

    private void ShowUpdate()
    {
        var available = updates?.Available;
        if (available is null || installingUpdate) return;
        // The update is deferred while an account action, any pending Ui action or a visible
        // project editor could be interrupted by the process exit.
        if (accountActionPending || Ui.PendingActions != 0 || projectEditors.Values.Any(window => window.IsVisible))
        {
            System.Windows.MessageBox.Show(this, ui.T("UpdateBusyHelp"), "QuickShare", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The prompt runs modally and receives InstallUpdateAsync as its install callback,
        // together with progress and cancellation.
        new UpdatePromptWindow(this, ui, available, InstallUpdateAsync).ShowDialog();
    }

    private async Task InstallUpdateAsync(ClientUpdate update, IProgress<double> progress, CancellationToken ct)
    {
        // A single-file published app reports an empty Assembly.Location, so a non-empty path
        // means a non-published build that cannot be replaced this way.
        if (!string.IsNullOrEmpty(typeof(App).Assembly.Location))
            throw new ClientException("UpdatePublishedBuildRequired");
        // Setting the flag makes RenderUpdate disable the button and makes ShowUpdate return early
        // until the finally block clears it.
        installingUpdate = true;
        RenderUpdate();
        string? downloaded = null;
        var handedOff = false;
        System.Diagnostics.Process? helper = null;
        try
        {
            // The download uses its own client, with no redirects, no cookies and no timeout, so
            // only the cancellation token limits how long it runs.
            using var http = new HttpClient(new System.Net.Http.SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false
            })
            { Timeout = Timeout.InfiniteTimeSpan };
            downloaded = await ClientUpdateDownload.DownloadAsync(http, update,
                Path.Combine(engine.DataDirectory, "updates"), progress, ct);
            using var current = System.Diagnostics.Process.GetCurrentProcess();
            // The checked cast throws OverflowException for a revision above int.MaxValue instead
            // of wrapping it to a negative number.
            var package = new Qs.Installer.Core.ClientPackage(
                update.Version, checked((int)update.Revision),
                System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant(),
                update.Bytes, update.Sha256);
            // The process id and the UTC start ticks together tell this process apart from a later
            // one that reuses the same id.
            var plan = new DesktopUpdatePlan(
                Environment.ProcessPath!, current.Id, current.StartTime.ToUniversalTime().Ticks,
                package, engine.State.Culture, []);
            // File names are derived from the download path, e.g. P, then P.json for the plan,
            // P.json.ready as the helper's marker and P.json.result, all removed again on failure.
            var planPath = downloaded + ".json";
            await File.WriteAllTextAsync(planPath, System.Text.Json.JsonSerializer.Serialize(plan), ct);
            helper = System.Diagnostics.Process.Start(DesktopUpdateRunner.StartInfo(downloaded, planPath))
                     ?? throw new IOException("Unable to start updater.");
            // The marker is polled every 100 ms for up to 30 seconds; an early helper exit or the
            // deadline aborts with an IOException.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!File.Exists(planPath + ".ready"))
            {
                ct.ThrowIfCancellationRequested();
                if (helper.HasExited || DateTime.UtcNow >= deadline)
                    throw new IOException("Updater could not prepare the installation.");
                await Task.Delay(100, ct);
            }

            // Checked again after the loop, so a cancellation that arrives just as the marker
            // appears still aborts instead of handing off.
            ct.ThrowIfCancellationRequested();
            // The helper is ready. Only now may the visible UI exit and let it replace files and relaunch.
            handedOff = true;
            await ExitAsync();
        }
        finally
        {
            // On failure or cancellation before handoff, a still-running helper is killed and
            // awaited, then every derived file is deleted; IO and access errors are ignored so one
            // locked file does not stop the rest.
            if (!handedOff)
            {
                if (helper is not null && !helper.HasExited)
                {
                    helper.Kill();
                    await helper.WaitForExitAsync(CancellationToken.None);
                }
                if (downloaded is not null)
                    foreach (var file in new[] { downloaded, downloaded + ".json", downloaded + ".json.ready", downloaded + ".json.result" })
                    {
                        try { File.Delete(file); }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                    }
            }
            // The flag is reset and the button redrawn even after a handoff, in case ExitAsync
            // returns.
            helper?.Dispose();
            installingUpdate = false;
            RenderUpdate();
        }
    }

    private void StartUpdateChecks()
    {
        // Repeated calls do nothing, so only one timer and one lifetime token ever exist.
        if (updateTimer is not null) return;
        updateLifetime = new CancellationTokenSource();
        updateTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        // Besides this five-minute tick, the line after Start runs one check at once; both stop
        // when Closed cancels updateLifetime.
        updateTimer.Tick += async (_, _) => await updates!.CheckAsync(lifetime: updateLifetime!.Token);
        updateTimer.Start();
        _ = updates!.CheckAsync(lifetime: updateLifetime!.Token);
    }

    private void UpdatesChanged()
    {
        // Changed may be raised off the UI thread, so rendering is queued on the dispatcher and
        // skipped once the window is closing or exiting.
        _ = Dispatcher.BeginInvoke(() => { if (!closing && !exiting) RenderUpdate(); });
    }

    private void RenderUpdate()
    {
        var available = updates?.Available;
        updateButton.Visibility = available is null ? Visibility.Collapsed : Visibility.Visible;
        updateButton.IsEnabled = !installingUpdate;
        // The tooltip and the automation name share this text, e.g. UpdateAvailable formatted with
        // "2.1.0 (57)".
        var text = available is null
            ? ui.T("CheckForUpdates")
            : string.Format(ui.T("UpdateAvailable"), available.Version + " (" + available.Revision + ")");
        updateButton.ToolTip = text;
        AutomationProperties.SetName(updateButton, text);
    }

    private void UpdateSessionWindowSize(bool authenticated)
    {
        // The sign-in dialog must not keep the application's larger minimum size. Save the
        // restorable normal bounds before shrinking and restore the signed-in size afterwards.
        var area = MonitorRect(this);
        if (!authenticated)
        {
            // Bounds are saved only after the first call, so the window's initial size is never
            // stored as the signed-in size; RestoreBounds supplies the normal bounds when the
            // window is maximised or minimised.
            if (windowSizeInitialized)
            {
                signedInState = WindowState;
                signedInBounds = WindowState == WindowState.Normal
                    ? new Rect(Left, Top, Width, Height)
                    : RestoreBounds;
            }
            // Switching to Normal first makes the Width, Height and position below take effect.
            WindowState = WindowState.Normal;
            // Every size is clamped to the monitor area; on a 1280x720 area this gives a minimum
            // of 640x380, a 960x390 window, Left = area.Left + 160 and Top = area.Top + 165.
            MinWidth = Math.Min(640, area.Width);
            MinHeight = Math.Min(380, area.Height);
            Width = Math.Min(960, area.Width); Height = Math.Min(390, area.Height);
            Left = area.Left + (area.Width - Width) / 2; Top = area.Top + (area.Height - Height) / 2;
        }
        else
        {
            MinWidth = Math.Min(896, area.Width); MinHeight = Math.Min(560, area.Height);
            // A zero saved width means no signed-in bounds were ever stored, so the 1500x1000
            // default is used; on a 1280x720 area that clamps to 1280x720 at the area's top-left
            // corner.
            Width = Math.Min(signedInBounds.Width > 0 ? signedInBounds.Width : 1500, area.Width);
            Height = Math.Min(signedInBounds.Height > 0 ? signedInBounds.Height : 1000, area.Height);
            Left = area.Left + (area.Width - Width) / 2; Top = area.Top + (area.Height - Height) / 2;
            // The saved state is restored last so that a maximised window still keeps the normal
            // bounds set just above; if nothing was saved it stays Normal, the enum's default
            // value.
            WindowState = signedInState;
        }
        windowSizeInitialized = true;
    }
}
