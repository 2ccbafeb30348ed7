/*
 * Shows the signed-in user's account page as a scrollable panel: identity, all-time statistics,
 * and a workspace with recent activity, devices, a block list, projects, active transfers, paged
 * history and remote commands. Data comes from three engine calls in RefreshAsync and is cached in
 * fields, and Render rebuilds every child element from that cache. RefreshSession ties the cache
 * to the current access token and throttles reloads. Action buttons call the engine and then
 * RefreshAsync, so every change is shown by a full rebuild. Dispose cancels the shared lifetime
 * token, which ends pending and future refreshes.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Linq; using System.Threading; using System.Threading.Tasks; using System.Windows; using System.Windows.Controls; using System.Windows.Controls.Primitives; using System.Windows.Input; using Media = System.Windows.Media; using Qs.Client; using Bravebex.Contracts;
namespace Bravebex.Desktop;
sealed class ProfilePanel : ScrollViewer, IDisposable
{
    /// <summary>
    /// session is the access token the cached data belongs to; lastRefresh is an
    /// Environment.TickCount64 reading in milliseconds, and zero forces the next RefreshSession to
    /// reload.
    /// </summary>
    readonly ClientEngine engine; readonly Ui ui; AccountProfileResponse? profile; AccountWorkspace? snapshot; string? session; bool loading; long lastRefresh;
    readonly StackPanel identity = new(), statistics = new(), workspace = new();
    readonly TextBlock error = new() { Name = "ProfileError", TextWrapping = TextWrapping.Wrap, Foreground = ThemeManager.Get("ErrorBrush") };
    /// <summary>
    /// lifetime is passed to every engine fetch, and its cancellation is checked as the signal that
    /// the panel has been disposed.
    /// </summary>
    readonly CancellationTokenSource lifetime = new(); List<BlockedUser> blocked = [];
    /// <summary>
    /// historyPage is 1-based and may be replaced by the page number the server returns.
    /// </summary>
    int historyPage = 1;
    internal ProfilePanel(ClientEngine engine, Ui ui, UIElement preferences)
    { this.engine = engine; this.ui = ui; FontWeight = FontWeights.Normal; Name = "ProfilePage"; VerticalScrollBarVisibility = ScrollBarVisibility.Auto; HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        StackPanel content = new() { Margin = new Thickness(20), MaxWidth = 1280, HorizontalAlignment = HorizontalAlignment.Stretch };
        Content = content; content.Children.Add(identity); content.Children.Add(error); content.Children.Add(statistics);
        StackPanel actions = new();
        actions.Children.Add(preferences);
        actions.Children.Add(Ui.Flow(ui.Button("ChangePassword", () => OpenSecurity(false)), ui.Button("DeleteAccount", () => OpenSecurity(true)), ui.Button("Refresh", RefreshAsync)));
        content.Children.Add(Card(actions)); content.Children.Add(workspace);
        // Render is registered with ui.OnRefresh so it can rebuild from cached data without a
        // fetch. Becoming visible or hidden runs RefreshSession, which reloads only when the panel
        // is visible.
        ui.OnRefresh(Render); IsVisibleChanged += (_, _) => RefreshSession(); }

    /// <summary>
    /// A token change, including sign-out to null, drops all cached data and clears the UI so one
    /// account's data never shows under another. A reload starts only when visible, idle, and more
    /// than 10,000 ms after the last attempt.
    /// </summary>
    internal void RefreshSession()
    { string? next = engine.IsAuthenticated ? engine.State.Token?.AccessToken : null; if (next != session)
        { session = next; profile = null; snapshot = null; blocked = []; historyPage = 1; lastRefresh = 0; identity.Children.Clear(); statistics.Children.Clear(); workspace.Children.Clear(); error.Text = ""; }
        if (session != null && IsVisible && !loading && Environment.TickCount64 - lastRefresh > 10_000) _ = RefreshAsync(); }
    internal async Task RefreshAsync()
    { if (loading || !engine.IsAuthenticated || lifetime.IsCancellationRequested) return;
        // Render discards and recreates the block-user text box, so a refresh while it has focus
        // would lose the typed name and the focus; the refresh is skipped instead.
        if (Keyboard.FocusedElement is TextBox editor && editor.Name == "BlockUserNameInput") return;
        // A call made while loading is set returns at once and is dropped, not queued. The token
        // captured here identifies the session the results belong to.
        loading = true; string? key = engine.State.Token?.AccessToken;
        // The three fetches run one after another. Results are discarded if the user signed out,
        // the token changed, or the panel was disposed while they were in flight.
        try { AccountProfileResponse data = await engine.GetAccountProfileAsync(lifetime.Token); AccountWorkspace page = await engine.GetAccountWorkspaceAsync(historyPage, lifetime.Token); var list = await engine.GetBlacklistAsync(lifetime.Token); if (!engine.IsAuthenticated || engine.State.Token?.AccessToken != key || lifetime.IsCancellationRequested) return;
            // The page the server returns replaces historyPage, so later Previous/Next steps start
            // from it.
            profile = data; snapshot = page; blocked = list; historyPage = page.Page; error.Text = ""; Render(); }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
        catch (Exception exception) { if (engine.IsAuthenticated && engine.State.Token?.AccessToken == key) error.Text = ui.T(ClientEngine.Code(exception)); }
        finally { loading = false; lastRefresh = Environment.TickCount64; }
    }
    Task OpenSecurity(bool delete)
    { new AccountSecurityWindow(engine, delete) { Owner = Window.GetWindow(this) }.ShowDialog(); RefreshSession(); return Task.CompletedTask; }
    void Render()
    { if (profile is not AccountProfileResponse user) return;
        Ui pageUi = new(() => engine.State.Culture); var culture = CultureInfo.GetCultureInfo(engine.State.Culture);
        identity.Children.Clear(); statistics.Children.Clear(); workspace.Children.Clear();
        StackPanel hero = new();
        hero.Children.Add(Text(pageUi.T("YourWorkspace"), 12, false, "#688177", ""));
        hero.Children.Add(Text(user.UserName, 27, true, "#182838", "ProfileUserName"));
        hero.Children.Add(Text($"{pageUi.T("MemberSince")} {user.CreatedAtUtc.ToLocalTime().ToString("d", culture)}", 13, false, "#688177", ""));
        identity.Children.Add(new Border { Background = Brush("#E8F4EE"), CornerRadius = new CornerRadius(16), Padding = new Thickness(24), Margin = new Thickness(0, 0, 0, 16), Child = hero });
        UniformGrid cards = new() { Columns = 4 };
        // Cards fill a four-column grid. The child count before adding decides the margins: counts
        // 0 and 4 get no left margin, and counts 3 and 7 get no right margin, so outer edges stay
        // flush.
        void Stat(string title, string amount, string caption) { StackPanel panel = new(); panel.Children.Add(Text(pageUi.T(title), 13, false, "#688177", "")); panel.Children.Add(Text(amount, 28, true, "#182838", "")); panel.Children.Add(Text(caption, 12, false, "#688177", "")); Border card = Card(panel); card.Margin = new Thickness(cards.Children.Count % 4 == 0 ? 0 : 5, 0, cards.Children.Count % 4 == 3 ? 0 : 5, 16); cards.Children.Add(card); }
        Stat("BytesSent", Size(user.BytesSent), pageUi.T("AllTime")); Stat("BytesReceived", Size(user.BytesReceived), pageUi.T("AllTime"));
        Stat("SuccessfulTransfers", user.SuccessfulTransfers.ToString("N0", culture), pageUi.T("Failed") + ": " + user.FailedTransfers.ToString("N0", culture));
        Stat("MyProjects", user.ProjectCount.ToString("N0", culture), pageUi.T("Devices") + ": " + user.DeviceCount.ToString("N0", culture));
        Stat("PublishedFiles", user.SharedFileCount.ToString("N0", culture), Size(user.SharedBytes));
        Stat("PublishedProjects", user.PublishedProjectCount.ToString("N0", culture), pageUi.T("ActiveTransfers") + ": " + user.ActiveTransferCount);
        Stat("ActiveSessions", user.ActiveSessionCount.ToString("N0", culture), pageUi.T("OnlineDevices") + ": " + user.OnlineDeviceCount);
        // With zero transfers a dash avoids dividing by zero. For example, 3 successes and 1
        // failure give 3 / 4 = 0.75, shown as 75% under P0.
        Stat("TransferSuccessRate", user.SuccessfulTransfers + user.FailedTransfers == 0 ? "—" : ((double)user.SuccessfulTransfers / (user.SuccessfulTransfers + user.FailedTransfers)).ToString("P0", culture), pageUi.T("AllTime"));
        statistics.Children.Add(cards);
        // Without a workspace snapshot only identity and statistics are shown.
        if (snapshot is not AccountWorkspace data) return;
        StackPanel period = new();
        period.Children.Add(Text($"{pageUi.T("BytesSent")}: {Size(user.RecentBytesSent)} · {pageUi.T("BytesReceived")}: {Size(user.RecentBytesReceived)}", 14, false, "#182838", ""));
        period.Children.Add(Text($"{pageUi.T("SuccessfulTransfers")}: {user.RecentSuccessfulTransfers.ToString("N0", culture)}", 14, false, "#182838", ""));
        period.Children.Add(Text(pageUi.T("CatalogStatisticsHint"), 12, false, "#688177", ""));
        workspace.Children.Add(Section(pageUi.T("Last30Days"), period));
        StackPanel devices = new();
        foreach (AccountDevice device in user.Devices) devices.Children.Add(Text($"{device.Name} · {pageUi.T(device.IsOnline ? "Online" : "Offline")} · {pageUi.T("LastSeen")}: {device.LastSeenAtUtc.ToLocalTime().ToString("g", culture)}", 13, false, "#182838", ""));
        workspace.Children.Add(Section(pageUi.T("Devices"), devices));
        StackPanel blacklist = new(); blacklist.Children.Add(Text(pageUi.T("BlacklistHint"), 13, false, "#688177", "")); if (blocked.Count == 0) blacklist.Children.Add(Text(pageUi.T("BlacklistEmpty"), 14, false, "#182838", ""));
        // Each button captures its own loop variable, so Unblock acts on the user of that row.
        foreach (BlockedUser person in blocked) { blacklist.Children.Add(Ui.Flow(Text(person.UserName + " · " + person.BlockedAtUtc.ToLocalTime().ToString("d", culture), 14, false, "#182838", ""), pageUi.Button("UnblockUser", async () => { await engine.UnblockUserAsync(person.Id); await RefreshAsync(); }))); }
        TextBox blockName = new TextBox { Name = "BlockUserNameInput", Width = 210, MaxLength = 12 };
        // The typed name is resolved to a user id before blocking. Any exception from these calls
        // is not caught here.
        blacklist.Children.Add(Ui.Flow(pageUi.Field("UserName", blockName), pageUi.Button("BlockUser", async () => { ResolvedUser blockedUser = await engine.ResolveAccountUserAsync(blockName.Text); await engine.BlockUserAsync(blockedUser.Id); await RefreshAsync(); })));
        workspace.Children.Add(Section(pageUi.T("Blacklist") + " · " + blocked.Count, blacklist));
        StackPanel projects = new(); projects.Children.Add(Text(pageUi.T("WebProjectHelp"), 13, false, "#688177", "")); if (data.Projects.Count == 0) projects.Children.Add(Text(pageUi.T("NoProjects"), 14, false, "#182838", ""));
        foreach (AccountProject project in data.Projects)
        { StackPanel row = new(); ProjectSettings value = project.Settings;
            row.Children.Add(Text(value.Name, 18, true, "#182838", "")); row.Children.Add(Text(project.DeviceName + " · " + pageUi.T(value.IsEnabled ? "Published" : "Unpublished") + " · " + pageUi.T(project.IsOnline ? "Online" : "Offline"), 13, false, "#688177", ""));
            row.Children.Add(Text(pageUi.T(value.Audience.ToString()) + " · " + pageUi.T(value.RequiresPassword ? "PasswordProtected" : "NoPassword"), 13, false, "#182838", ""));
            row.Children.Add(Text($"{project.FileCount} {pageUi.T("FilesCount")} · {Size(project.TotalBytes)} · {project.ActiveTransfers} {pageUi.T("ActiveTransfers")}", 13, false, "#182838", ""));
            // Publish/Unpublish resends the project's current settings with IsEnabled flipped,
            // passing the stored Version, the existing grants and the excluded paths. The
            // browser-link button enables a link when none exists and disables it otherwise. When
            // the response carries a link id, BrowserLinkWindow is shown. Delete runs only after
            // the user confirms with Yes, and No is the default button.
            row.Children.Add(Ui.Flow(pageUi.Button("EditProject", async () => { new AccountProjectWindow(engine, value) { Owner = Window.GetWindow(this) }.ShowDialog(); await RefreshAsync(); }), pageUi.Button("Files", () => { new AccountFilesWindow(engine, value.Id, value.Name) { Owner = Window.GetWindow(this) }.ShowDialog(); return Task.CompletedTask; }), pageUi.Button("DeleteProjects", async () => { if (MessageBox.Show(Window.GetWindow(this), pageUi.T("DeleteProjectsConfirm") + "\n\n" + value.Name, "QuickShare", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes) { await engine.DeleteProjectsAsync([value.Id]); await RefreshAsync(); } }), pageUi.Button(value.IsEnabled ? "Unpublish" : "Publish", async () => { await engine.UpdateAccountProjectAsync(value.Id, new UpdateProjectSettings(value.Version, value.Name, value.Audience, value.PublicPermissions, !value.IsEnabled, "keep", null, value.Grants.Select(g => new UserPermissionRequest(g.UserId, g.Permissions) { FromGroup = g.FromGroup }).ToList(), value.ExcludedPaths)); await RefreshAsync(); }), pageUi.Button(value.BrowserLinkId is null ? "BrowserEnableLink" : "BrowserDisableLink", async () => { Guid? linkId = (await engine.SetBrowserLinkAsync(value.Id, value.Version, value.BrowserLinkId is null)).BrowserLinkId; if (linkId is Guid id) BrowserLinkWindow.Show(Window.GetWindow(this), engine, id); await RefreshAsync(); })));
            projects.Children.Add(Card(row)); }
        workspace.Children.Add(Section(pageUi.T("MyProjects"), projects));
        DataGrid active = TransferTable(pageUi, data.ActiveTransfers);
        // Cancel does nothing unless a row is selected; TransferRow.Value supplies the transfer
        // id.
        StackPanel activePanel = new(); activePanel.Children.Add(active); activePanel.Children.Add(pageUi.Button("Cancel", async () => { if (active.SelectedItem is TransferRow row) { await engine.CancelAccountTransferAsync(row.Value.Id); await RefreshAsync(); } }));
        workspace.Children.Add(Section(pageUi.T("ActiveTransfers"), activePanel));
        StackPanel history = new(); history.Children.Add(Text(pageUi.T("LastSixMonths"), 13, false, "#688177", "")); history.Children.Add(TransferTable(pageUi, data.History));
        // Previous is enabled only when the page is above 1 and Next only when it is below
        // TotalPages. Each changes historyPage before refreshing, and the server's answer then
        // replaces it.
        Button previous = pageUi.Button("Previous", async () => { historyPage--; await RefreshAsync(); }); previous.IsEnabled = data.Page > 1;
        Button next = pageUi.Button("Next", async () => { historyPage++; await RefreshAsync(); }); next.IsEnabled = data.Page < data.TotalPages;
        history.Children.Add(Ui.Flow(previous, Text($"{data.Page} / {data.TotalPages}", 14, false, "#182838", ""), next));
        workspace.Children.Add(Section(pageUi.T("TransferHistory"), history));
        // The remote-commands section appears only when there are commands.
        if (data.Commands.Count != 0)
        { StackPanel commands = new(); commands.Children.Add(Text(pageUi.T("OfflineCommandHint"), 13, false, "#688177", "")); foreach (AccountCommand command in data.Commands) commands.Children.Add(Text(pageUi.T(command.Action) + " · " + command.RelativePath + " · " + pageUi.T(command.State) + (command.ErrorCode == null ? "" : " · " + pageUi.T(command.ErrorCode)), 13, false, "#182838", "")); workspace.Children.Add(Section(pageUi.T("RemoteCommands"), commands)); }
        workspace.Children.Add(Text(pageUi.T("UserId") + ": " + user.Id, 12, false, "#688177", ""));
    }
    DataGrid TransferTable(Ui pageUi, List<AccountTransfer> rows)
    { DataGrid grid = new() { IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single, Height = rows.Count == 0 ? 86 : Math.Min(300, 65 + rows.Count * 40) };
        pageUi.Column(grid, "Date", "Date", 1.5); pageUi.Column(grid, "FileName", "FileName", 3); pageUi.Column(grid, "Operation", "Operation", 1);
        pageUi.Column(grid, "Progress", "Progress", 1.5); pageUi.Column(grid, "Status", "Status", 2);
        // Each row's text is formatted once here in the engine's culture; the grid is read-only,
        // so the strings are not recomputed.
        grid.ItemsSource = rows.Select(t => new TransferRow(t, t.StartedAtUtc.ToLocalTime().ToString("g", CultureInfo.GetCultureInfo(engine.State.Culture)), t.FileName, pageUi.T(t.Operation.ToString()), Size(t.BytesTransferred) + " / " + Size(t.Size), pageUi.T(t.State.ToString()) + (t.ErrorCode == null ? "" : " · " + pageUi.T(t.ErrorCode)))).ToList(); return grid; }
    /// <summary>
    /// Value keeps the underlying transfer so row actions can reach its id; the other members are
    /// display strings.
    /// </summary>
    record TransferRow(AccountTransfer Value, string Date, string FileName, string Operation, string Progress, string Status);
    static Border Section(string title, UIElement body)
    { StackPanel stack = new(); stack.Children.Add(Text(title, 20, true, "#182838", "")); stack.Children.Add(body); return Card(stack); }
    internal static Border Card(UIElement content) => new() { Child = content, Background = ThemeManager.Get("SurfaceBrush"), BorderBrush = Brush("#DAE8E0"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), Padding = new Thickness(20), Margin = new Thickness(0, 0, 0, 16) };
    internal static TextBlock Text(string value, double size = 14, bool bold = false, string color = "#182838", string name = "") => new() { Name = name, Text = value, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, Foreground = Brush(color), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 8, 8) };
    static Media.Brush Brush(string color) => ThemeManager.FromHex(color);
    /// <summary>
    /// Powers of 1024 pick the unit. For example, 1536 gives 1.5 KiB and 1023 gives 1023 B; GiB
    /// uses two decimals, while MiB and KiB use one.
    /// </summary>
    internal static string Size(long value) => value >= 1024 * 1024 * 1024 ? $"{value / 1024d / 1024 / 1024:F2} GiB" : value >= 1024 * 1024 ? $"{value / 1024d / 1024:F1} MiB" : value >= 1024 ? $"{value / 1024d:F1} KiB" : $"{value} B";
    /// <summary>
    /// Cancelling first stops in-flight fetches and makes any later RefreshAsync return at its
    /// opening guard.
    /// </summary>
    public void Dispose() { lifetime.Cancel(); lifetime.Dispose(); }
}
