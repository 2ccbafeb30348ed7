using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using Qs.Client;
using Bravebex.Contracts;
using Bravebex.Core;

namespace Bravebex.Desktop;

/// <summary>The project, browse and transfers tabs, the session restore and the helpers the other parts name.</summary>
public sealed partial class MainWindow
{
    // The paged search (results is the search tab's grid), the window menu, and the parts of the
    // project and browse pages that the project actions join.
    DataGrid results = null!; TextBox user = new(), file = new(); List<FileSearchHit> hits = []; int page = 1, total, searchGeneration; TextBlock pageLabel = new(), emptyResults = new(); MenuItem check = new();
    ContextMenu windowMenu = null!; MenuItem nearbyMenu = null!, transferPreferences = null!, coordinatorMenu = null!, help = null!, languageMenu = null!, themes = null!, guide = null!, switchUser = null!, signOut = null!, mode = null!, hide = null!, exit = null!; Button windowButton = null!; ComboBox languages = null!;
    readonly DockPanel projectPage = new(); readonly StackPanel toolbar = new(); readonly Border content = new() { MinHeight = 240 };
    readonly TextBlock copied = new() { Margin = new(0, 4, 0, 4), Visibility = Visibility.Collapsed }, waiting = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 4, 0, 4) };
    readonly Grid areaHost = new(); readonly Button browse = new() { Margin = new(0, 4, 8, 4) }, pick = new() { Margin = new(0, 4, 8, 4) };
    readonly Dictionary<string, Control> pages = [];
    const double Gap = 8; const bool Primary = true, Secondary = false;
    string NextTabName => ((MainTab)tabs.Items.Count).ToString();
    string? Secret => projectPassword.Password.Length == 0 ? null : projectPassword.Password;

    static DataGrid Table(DataGridSelectionMode selection = DataGridSelectionMode.Single) => new() { IsReadOnly = true, AutoGenerateColumns = false, SelectionMode = selection, MinHeight = 160 };
    Control? CachedPage(string name) => pages.GetValueOrDefault(name);
    Control CachePage(string name, Control page) => pages[name] = page;

    void BuildLocal()
    {
        local.ItemsSource = projectRows;
        ui.Column(local, "Name", "ProjectName", 3); ui.Column(local, "RootCount", "Folders", 1); ui.Column(local, "Status", "Status", 1);
        ui.Text("BrowserLinkCopied", v => copied.Text = v);
        // The action buttons show their tool tips through resources named by text keys.
        var keys = new TextCatalog().Keys; ui.OnRefresh(() => { foreach (var key in keys) Resources[key] = ui.T(key); });
        publishButton = ui.Button("Publish", PublishSelectedAsync);
        toolbar.Children.Add(Ui.Flow(ui.Button("CreateProject", () => Edit(new LocalProject())), publishButton));
        toolbar.Children.Add(LocalSelectionActions()); toolbar.Children.Add(copied);
        content.Child = local;
        DockPanel.SetDock(toolbar, Dock.Top); projectPage.Children.Add(toolbar); projectPage.Children.Add(content); projectPage.Margin = new Thickness(16, 8, 16, 16);
        AddTab("MyProjects", projectPage);
    }

    void BuildRemote()
    {
        ui.Column(remote, "Name", "ProjectName", 3);
        UserColumn(remote, "Value.OwnerName", item => item is RemoteRow row ? (row.Value.OwnerId, row.Value.OwnerName) : null);
        ui.Column(remote, "Permissions", "Permissions", 2); ui.Column(remote, "Status", "Status", 1); SetStatusColor(remote.Columns[3]); ui.Column(remote, "Password", "Password", 1);
        files.SelectionMode = DataGridSelectionMode.Extended;
        ui.Column(files, "RelativePath", "Path", 4); ui.Column(files, "Type", "Type", 1); ui.Column(files, "Size", "Size", 1);
        ui.Text("ChooseUploadFolder", v => browse.Content = v); ui.Text("UploadFile", v => pick.Content = v);
        var actions = ActionContent();
        // The files fill the page's file area, above the actions and the upload.
        ((Grid)((DockPanel)((ContentControl)actions).Content).Children[2]).Children.Add(files);
        var projects = Ui.Panel(Ui.Flow(Field("ProjectPassword", projectPassword), ui.Button("OpenProject", RefreshRemoteAsync)), remote);
        areaHost.ColumnDefinitions.Add(new() { Width = new(2, GridUnitType.Star) }); areaHost.ColumnDefinitions.Add(new() { Width = new(3, GridUnitType.Star) });
        Grid.SetColumn(actions, 1); areaHost.Children.Add(projects); areaHost.Children.Add(actions);
        CollapseIdlePickers(actions);
        AddTab("BrowseProjects", areaHost);
    }

    void BuildJobs()
    {
        jobs.MinHeight = 160;
        ui.Column(jobs, "ProjectName", "ProjectName", 2); ui.Column(jobs, "RelativePath", "Path", 4); ui.Column(jobs, "Operation", "Operation", 1);
        ui.ProgressColumn(jobs); ui.Column(jobs, "Progress", "Progress", 2); ui.Column(jobs, "Status", "Status", 1); ui.Column(jobs, "Details", "Details", 2);
        Task OnJob(Func<Guid, Task> action) => jobs.SelectedItem is JobRow row ? action(row.Value.Id) : Task.CompletedTask;
        pauseJobButton = ui.Button("Pause", () => OnJob(engine.PauseJobAsync));
        resumeJobButton = ui.Button("Resume", () => OnJob(engine.ResumeJobAsync));
        cancelJobButton = ui.Button("Cancel", () => OnJob(engine.CancelJobAsync));
        var preferences = ui.Button("TransferPreferences", () => { PreferencesOpen(this, new()); return Task.CompletedTask; });
        jobs.SelectionChanged += (_, _) => RefreshActions();
        AddTab("Transfers", Ui.Panel(new StackPanel { Children = { Ui.Flow(pauseJobButton, resumeJobButton, cancelJobButton, preferences), waiting } }, jobs));
    }

    /// <summary>Which actions can run now: the ones on a selection need one, and none while another runs.</summary>
    void RefreshActions()
    {
        var idle = Ui.PendingActions == 0 && !accountActionPending;
        toolbar.IsEnabled = idle; publishButton.IsEnabled = local.SelectedItems.Count == 1;
        pauseJobButton.IsEnabled = resumeJobButton.IsEnabled = cancelJobButton.IsEnabled = idle && jobs.SelectedItem is JobRow;
        waiting.Text = engine.TransferWaitingReason is { } reason ? ui.T(reason) : "";
        if (CachedPage(nameof(MainTab.Download)) is { } actions) actions.IsEnabled = idle;
    }

    /// <summary>The project editor of that project (or of the selected one, or of a new one); one window per project.</summary>
    Task Edit(LocalProject? project)
    {
        project ??= (local.SelectedItem as ProjectRow)?.Value ?? new LocalProject();
        if (!projectEditors.TryGetValue(project.Id, out var editor))
        {
            var id = project.Id;
            projectEditors[id] = editor = new ProjectWindow(ui, engine, project) { Owner = this };
            editor.Closed += (_, _) => { projectEditors.Remove(id); Refresh(); };
        }
        projectEditor = editor; editor.Show(); editor.Activate();
        return Task.CompletedTask;
    }

    /// <summary>Others' projects that this account may see; the selected project stays selected.</summary>
    async Task Browse()
    {
        if (refreshingRemote || !engine.IsAuthenticated) return;
        refreshingRemote = true;
        try
        {
            var token = engine.State.Token?.AccessToken;
            var projects = await engine.BrowseAsync();
            if (token != engine.State.Token?.AccessToken || !engine.IsAuthenticated) return;
            var selected = (remote.SelectedItem as RemoteRow)?.Value.Id;
            var rows = projects.Select(p => new RemoteRow(p, p.Name, PermissionsText(p.Permissions), ui.T(p.IsOnline ? "Online" : "Offline"), ui.T(p.RequiresPassword ? "Yes" : "No"))).ToArray();
            replacingRemoteRows = true;
            try { remote.ItemsSource = rows; remote.SelectedItem = rows.FirstOrDefault(r => r.Value.Id == selected); }
            finally { replacingRemoteRows = false; }
            if (selected is not null && remote.SelectedItem is null) RemoteSelectionChanged();
        }
        finally { refreshingRemote = false; }
    }

    /// <summary>A new selection drops the old files; a project without a password lists its files at once.</summary>
    async void RemoteSelectionChanged()
    {
        if (replacingRemoteRows) return;
        remoteGeneration++; manifest = null; manifestProject = null; RenderFiles(); CollapseIdlePickers(null);
        if (remote.SelectedItem is RemoteRow { Value.RequiresPassword: false })
            try { await RefreshRemoteAsync(); } catch (Exception ex) { connection.Text = ui.T(ClientEngine.Code(ex)); }
    }

    /// <summary>Lists the selected project's files with the password typed; an answer for an older selection is dropped.</summary>
    async Task RefreshRemoteAsync()
    {
        if (remote.SelectedItem is not RemoteRow { Value: var project }) return;
        var generation = ++remoteGeneration;
        var entries = project.Permissions.HasFlag(SharePermission.List) ? await engine.EntriesAsync(project.Id, Secret) : [];
        if (generation != remoteGeneration || !engine.IsAuthenticated || (remote.SelectedItem as RemoteRow)?.Value.Id != project.Id) return;
        manifest = entries; manifestProject = project.Id; RenderFiles();
    }

    /// <summary>The upload controls show only for a project that takes uploads.</summary>
    void CollapseIdlePickers(Control? _) => uploadPath.Visibility = browse.Visibility = pick.Visibility =
        remote.SelectedItem is RemoteRow { Value.Permissions: var permissions } && permissions.HasFlag(SharePermission.Upload) ? Visibility.Visible : Visibility.Collapsed;

    void RenderFiles()
    {
        var selected = (files.SelectedItem as FileRow)?.RelativePath;
        var rows = manifest?.Select(e => new FileRow(e, e.RelativePath, ui.T(e.IsDirectory ? "Folder" : "File"), e.IsDirectory ? "" : Bytes(e.Size))).ToArray();
        files.ItemsSource = rows; files.SelectedItem = rows?.FirstOrDefault(r => r.RelativePath == selected);
        RefreshActions();
    }

    /// <summary>The project whose files are listed, while it is still the selected one.</summary>
    ShareSummary? SelectedProject() => remote.SelectedItem is RemoteRow row && row.Value.Id == manifestProject ? row.Value : null;

    /// <summary>Queues the selected files (or folders), or with none selected the whole project, to the download folder or to a folder the user picks.</summary>
    async Task Download(bool choose)
    {
        var rows = files.SelectedItems.OfType<FileRow>().ToArray();
        if ((rows.Length == 0 ? (remote.SelectedItem as RemoteRow)?.Value : SelectedProject()) is not { } project) throw new ClientException("ChooseFiles");
        string? directory = null;
        if (choose) { var dialog = new OpenFolderDialog(); if (dialog.ShowDialog(this) != true) return; directory = dialog.FolderName; }
        var secret = Secret;
        foreach (var path in rows.Length == 0 ? [null] : rows.Select(r => (string?)r.RelativePath)) await engine.QueueDownloadAsync(project, path, directory, secret);
        tabs.SelectedIndex = (int)MainTab.Transfers;
    }

    /// <summary>Runs an action of the window with its lifetime token; a failure shows in the status line and gives null.</summary>
    async Task<T?> RunUserActionAsync<T>(Func<CancellationToken, Task<T>> action) where T : class
    {
        try { return await action(connectionCancellation.Token); }
        catch (Exception ex) { connection.Text = ui.T(ClientEngine.Code(ex)); return null; }
    }

    /// <summary>The hits less the current user's own files, which the projects tab already lists.</summary>
    IEnumerable<FileSearchHit> FilesOwnedByOthers(IEnumerable<FileSearchHit> found) => found.Where(h => h.Project.OwnerId != engine.State.Token?.UserId);

    /// <summary>Bytes come to this user on a download it asked for, and on an upload or delete asked of its project.</summary>
    static bool IsIncoming(TransferActivity activity, string? userId) => (activity.Operation == TransferOperation.Download) == (activity.RequesterId == userId);

    /// <summary>Puts the saved profile choices, presence and language, into their selectors in the current language.</summary>
    void LoadProfile() { PresenceRefresh(); languages.SelectedIndex = Array.IndexOf(TextCatalog.Cultures, engine.State.Culture); }

    /// <summary>A transfer reports each chunk, so changes that come while a refresh waits join it; input and rendering go first.</summary>
    void OnEngineChanged() { if (Interlocked.Exchange(ref refreshQueued, 1) == 0) Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, async () => { Interlocked.Exchange(ref refreshQueued, 0); if (closing || exiting) return; Refresh(); await ReviewNewFilesAsync(); }); }
    int refreshQueued;

    /// <summary>The coordinator's projects changed: the browse list is read again.</summary>
    void OnProjectsChanged() => Dispatcher.BeginInvoke(async () =>
    {
        if (closing || exiting) return;
        try { await Browse(); } catch (Exception ex) { connection.Text = ui.T(ClientEngine.Code(ex)); }
    });

    /// <summary>
    /// Checks the saved session with the coordinator. A refused session is gone and the sign-in shows;
    /// an unreachable coordinator keeps it, and the timer tries again after half a minute.
    /// </summary>
    async Task RestoreConnectionAsync()
    {
        if (restoringSession || engine.IsAuthenticated || !engine.HasSavedSession) return;
        restoringSession = true; restoreError = null; Refresh();
        try { await engine.RestoreSessionAsync(connectionCancellation.Token); nextRestore = DateTime.MinValue; }
        catch (Exception ex) { restoreError = ClientEngine.Code(ex); nextRestore = DateTime.UtcNow.AddSeconds(30); }
        finally { restoringSession = false; Refresh(); }
        try
        {
            if (engine.IsAuthenticated) { await CompleteSignInAsync(); await Browse(); }
            else StartConnectionCheck();
        }
        catch (Exception ex) { connection.Text = ui.T(ClientEngine.Code(ex)); }
    }

    /// <summary>One check at a time; while the wait after a failed one runs, the status line says so and the timer asks again.</summary>
    void StartConnectionCheck()
    {
        if (closing || exiting || connectionTask is { IsCompleted: false } || engine.IsAuthenticated || !engine.HasSavedSession) return;
        if (DateTime.UtcNow < nextRestore) { connection.Text = ui.T("HealthWaiting"); return; }
        connectionTask = RestoreConnectionAsync();
    }

    /// <summary>After the session restore: the update checks start, or the smoke test runs.</summary>
    Task AutomaticUpdateCheckAsync(bool smoke)
    {
        smokeTest = smoke;
        OnLoaded(this, new RoutedEventArgs());
        return Task.CompletedTask;
    }

    /// <summary>The work area of the monitor that holds the window, in device-independent units.</summary>
    static Rect MonitorRect(Window window)
    {
        if (PresentationSource.FromVisual(window)?.CompositionTarget is not { } target) return SystemParameters.WorkArea;
        var area = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(window).Handle).WorkingArea;
        return Rect.Transform(new Rect(area.X, area.Y, area.Width, area.Height), target.TransformFromDevice);
    }

    /// <summary>A glyph button; a click plays its spring.</summary>
    Button ActionButton(string name, string glyph, bool primary, IEasingFunction? jelly = null)
    {
        var scale = new ScaleTransform();
        var button = new Button { Name = name, Content = new TextBlock { Text = glyph, FontFamily = new("Segoe MDL2 Assets"), FontSize = 18 }, Margin = new Thickness(0, 0, Gap, Gap), Padding = new Thickness(12, 8, 12, 8), RenderTransform = scale, RenderTransformOrigin = new(0.5, 0.5) };
        if (primary) { button.SetResourceReference(BackgroundProperty, "AccentTextBrush"); button.SetResourceReference(ForegroundProperty, "SurfaceBrush"); }
        button.Click += (_, _) =>
        {
            var spring = new DoubleAnimation(0.85, 1, TimeSpan.FromMilliseconds(400)) { EasingFunction = jelly ?? ActionJelly.Press };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, spring); scale.BeginAnimation(ScaleTransform.ScaleYProperty, spring);
        };
        return button;
    }

    /// <summary>
    /// A click handler for an action on the coordinator: without the connection it says why; otherwise it
    /// runs as a pending action and a failure shows its text.
    /// </summary>
    RoutedEventHandler WhenConnected(Func<Task> action) => async (sender, _) =>
    {
        if (!engine.IsConnected) { connection.Text = ui.T(coordinatorMonitor.StatusKey); return; }
        var button = (UIElement)sender; button.IsEnabled = false;
        try { await Ui.Run(action); }
        catch (Exception ex) { MessageBox.Show(this, ui.T(ClientEngine.Code(ex)), "QuickShare", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { button.IsEnabled = true; RefreshActions(); }
    };

    private sealed partial record SearchRow
    {
        public SearchRow(FileSearchHit hit, Ui ui) : this(hit, hit.Project.Name, hit.Project.OwnerName, hit.Entry.RelativePath, hit.Entry.IsDirectory ? ui.T("Folder") : Bytes(hit.Entry.Size), ui.T(hit.Project.IsOnline ? "Online" : "Offline")) { }
        public SearchRow(FileSearchHit value, string projectName, string ownerName, string path, string size, string status) : this(value, ownerName, projectName, path, size, "", null, "") => Status = status;
        public string RelativePath => Path;
        public string Status { get; init; } = "";
        public Brush StatusBrush => Brush(Value.Project.IsOnline ? "#098753" : "#C94350");
    }

    private sealed partial record JobRow
    {
        public JobRow(TransferJob job, Ui ui) : this(job, job.ProjectName, job.RelativePath, ui.T(job.Operation.ToString()), $"{Bytes(job.Progress)} / {Bytes(job.Size)}", ui.T(job.Status), job.ErrorCode is { } code ? ui.T(code) : "") { }
    }
}

/// <summary>A scroll viewer for a page longer than the window: it scrolls down only, never across.</summary>
internal sealed class LongScrollViewer : ScrollViewer
{
    public LongScrollViewer() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto; HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled; }
}

/// <summary>The springs that an action button's press plays.</summary>
internal static class ActionJelly
{
    internal static readonly IEasingFunction Press = new BackEase { Amplitude = 0.4 }, CloseSpring = new ElasticEase { Oscillations = 2, Springiness = 4 };
}

/// <summary>The action glyphs, from the Segoe MDL2 Assets font.</summary>
internal static class MaterialSymbols
{
    internal static string AddGlyph() => "\uE710";
    internal static string BuildGlyph() => "\uE90F";
    internal static string CopyGlyph() => "\uE8C8";
    internal static string CreateNewFolderGlyph() => "\uE8F4";
    internal static string DeleteGlyph() => "\uE74D";
    internal static string DownloadGlyph() => "\uE896";
    internal static string LinkGlyph() => "\uE71B";
    internal static string LinkOffGlyph() => "\uE711";
    internal static string PublicGlyph() => "\uE774";
    internal static string PublicOffGlyph() => "\uE7E8";
    internal static string QueueGlyph() => "\uE8FD";
    internal static string RefreshGlyph() => "\uE72C";
}
