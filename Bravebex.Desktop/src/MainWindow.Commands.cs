/*
 * Runs the shared-file search, its paging and the opening of a result, and wires the window's menu
 * and command handlers. Each search takes a new searchGeneration and records the access token
 * before awaiting the engine; a response is shown only if both still match and the user is still
 * signed in. page, total and hits are shared by the search, paging and render methods. Opening a
 * result loads that project's entries into the Download tab, guarded the same way by
 * remoteGeneration. Most command handlers only open a dialog or forward to sign-out, exit, tray or
 * connection-check methods.
 */
using Qs.Client;
using Bravebex.Contracts;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace Bravebex.Desktop;

/// <summary>Shared-file search, opening of search results and window commands.</summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// Queues the work on the window's Dispatcher so that the controls are changed on the UI
    /// thread; BeginInvoke returns without waiting.
    /// </summary>
    private void SearchSessionChanged()
        => Dispatcher.BeginInvoke(new Action(SearchSessionChangedOnDispatcher));

    private void SearchSessionChangedOnDispatcher()
    {
        // Nothing changes while the user is signed in. Otherwise the reset also increments
        // searchGeneration, so a search still awaiting its response fails its generation check and
        // is dropped.
        if (engine.IsAuthenticated) return;
        // Once signed out, only the search state is cleared.
        searchGeneration++; hits = []; results.ItemsSource = null; user.Clear(); file.Clear(); page = 1; total = 0; pageLabel.Text = "";
    }

    /// <summary>
    /// Queues StopRemoteSearchAsync on the dispatcher without waiting for it; that method handles
    /// its own search errors.
    /// </summary>
    private void SearchSharesChanged()
        => Dispatcher.BeginInvoke(new Func<Task>(StopRemoteSearchAsync));

    // Enter searches from page one; both boxes stay disabled until the search completes.
    private async void SearchBoxKeyDown(object sender, KeyEventArgs args)
    {
        // Ignores other keys and signed-out users. The disabled-box check makes a second Enter do
        // nothing while a search is still running.
        if (args.Key != Key.Enter || !engine.IsAuthenticated || !((System.Windows.UIElement)sender).IsEnabled) return;
        args.Handled = true;
        // The finally block re-enables both boxes even when the search throws. A failure appears
        // only as a translated error code in the connection text.
        user.IsEnabled = file.IsEnabled = false;
        try
        {
            page = 1;
            await SearchAsync();
        }
        catch (Exception ex) { connection.Text = ui.T(ClientEngine.Code(ex)); }
        finally { user.IsEnabled = file.IsEnabled = true; }
    }

    private async Task SearchResetAsync()
    {
        // A new query reads page one.
        page = 1;
        await SearchAsync();
    }

    private async Task PreviousPageAsync()
    {
        if (page > 1) { page--; await SearchAsync(); }
    }

    private async Task NextPageAsync()
    {
        // Pages hold 50 hits. For total = 120: from page 2, 100 < 120 allows page 3; from page 3,
        // 150 < 120 stops.
        if (page * 50 < total) { page++; await SearchAsync(); }
    }

    private async Task SearchAsync() => await SearchAsync(user.Text, file.Text, page);

    /// <summary>
    /// Increments the generation and clears the hits first, so an earlier response is dropped. The
    /// search runs again only when the user is signed in and on the Search tab.
    /// </summary>
    private async Task StopRemoteSearchAsync()
    {
        searchGeneration++;
        hits = [];
        results.ItemsSource = null;
        if (engine.IsAuthenticated && tabs.SelectedIndex == (int)MainTab.Search)
        {
            try { await SearchAsync(); }
            catch (Exception ex) { connection.Text = ui.T(ClientEngine.Code(ex)); }
        }
    }

    private async Task SearchAsync(string? owner, string? pattern, int requestedPage)
    {
        // Assign every overlapping completion a new generation. After the HTTP and session checks, an
        // older response can still return; rendering it would reintroduce stale account results.
        var generation = ++searchGeneration;
        // The token captured here lets the check after the await detect a sign-out or token change
        // made during the request.
        var session = engine.State.Token?.AccessToken;
        var response = await engine.SearchAsync(owner, pattern, requestedPage);
        if (engine.State.Token?.AccessToken != session || !engine.IsAuthenticated || generation != searchGeneration) return;
        // The page number returned by the server replaces the requested one. For total = 120 and
        // PageSize = 50, (120 + 49) / 50 = 3 gives "p / 3 · 120". For total = 0, Math.Max shows "1
        // / 1 · 0".
        page = response.Page; total = response.Total;
        pageLabel.Text = $"{page} / {Math.Max(1, (total + response.PageSize - 1) / response.PageSize)} · {total}";
        hits = [.. response.Items]; emptyResults.Visibility = hits.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        RenderSearchResults();
    }

    private void RenderSearchResults()
    {
        // Remember the selected hit and select it again by its stable project/path pair.
        var selected = (results.SelectedItem as SearchRow)?.Value;
        // Folders show a translated label instead of a size, and online status is translated for
        // each row.
        var rows = hits.Select(h => new SearchRow(h, h.Project.Name, h.Project.OwnerName, h.Entry.RelativePath,
            h.Entry.IsDirectory ? ui.T("Folder") : Bytes(h.Entry.Size), ui.T(h.Project.IsOnline ? "Online" : "Offline"))).ToArray();
        results.ItemsSource = rows;
        // If the earlier hit is no longer present, FirstOrDefault returns null and nothing is
        // selected.
        results.SelectedItem = rows.FirstOrDefault(r => r.Value.Project.Id == selected?.Project.Id && r.Value.Entry.RelativePath == selected?.Entry.RelativePath);
    }

    private async Task OpenSearchResultAsync()
    {
        // Shows the hit's project as the only row of the remote list, then loads its entries.
        if (results.SelectedItem is not SearchRow selectedRow) return;
        var project = selectedRow.Value.Project;
        // Clears the project password box before switching to the hit's project.
        projectPassword.Clear();
        var row = new RemoteRow(project, project.Name, PermissionsText(project.Permissions), ui.T(project.IsOnline ? "Online" : "Offline"), ui.T("No"));
        remote.ItemsSource = new[] { row };
        remote.SelectedItem = row;
        var generation = ++remoteGeneration;
        var session = engine.State.Token?.AccessToken;
        var entries = await engine.EntriesAsync(project.Id);
        // The result is dropped if another open has started, the session changed, or a different
        // project is now selected in the remote list.
        if (generation != remoteGeneration || !engine.IsAuthenticated || session != engine.State.Token?.AccessToken || (remote.SelectedItem as RemoteRow)?.Value.Id != project.Id) return;
        manifest = entries; manifestProject = project.Id; RenderFiles();
        // Selects the file whose relative path matches the hit; if none matches, nothing is
        // selected.
        files.SelectedItem = files.Items.Cast<FileRow>().FirstOrDefault(e => e.RelativePath == selectedRow.Value.Entry.RelativePath);
        tabs.SelectedIndex = (int)MainTab.Download;
    }

    /// <summary>
    /// Single throws when the key is missing or appears more than once.
    /// </summary>
    private static string? AssemblyMetadata(string key)
        => typeof(MainWindow).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value;

    private void CheckHeader(string text) => check.Header = text;

    private async void CheckForUpdates(object sender, System.Windows.RoutedEventArgs args)
    {
        // A manual check reports its outcome, unless a newer release opens the update dialog.
        if (updates is null) return;
        check.IsEnabled = false; checkingForUpdates = true; Refresh();
        try
        {
            // When updateLifetime is null the default token is used, and the check cannot be
            // cancelled.
            var found = await updates.CheckAsync(true, updateLifetime?.Token ?? default);
            // Once the window is closing or the app is exiting, no dialog or message is shown.
            if (closing || exiting) return;
            RenderUpdate();
            // found with an available release opens the dialog; found without one reports the
            // current version; not found reports a failure.
            if (found && updates.Available is not null) ShowUpdate();
            else System.Windows.MessageBox.Show(this, found ? string.Format(ui.T("UpdateCurrent"), AssemblyMetadata("QuickShareClientVersion")) : ui.T("UpdateCheckFailed"), "QuickShare", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        finally { check.IsEnabled = true; checkingForUpdates = false; Refresh(); }
    }

    private void OpenUpdate(object sender, System.Windows.RoutedEventArgs args) => ShowUpdate();

    private void UpdateWindowClosed(object? sender, EventArgs args)
    {
        // Cancelling updateLifetime ends a pending update check before the HTTP client is
        // disposed.
        updateTimer?.Stop(); updateLifetime?.Cancel(); if (updates is not null) updates.Changed -= UpdatesChanged; updateHttp?.Dispose();
    }

    private string CurrentCulture() => engine.State.Culture;

    private Task<FileNameConflictAction> ResolveConflictAsync(FileNameConflict conflict, CancellationToken ct)
        => SharingUi.ConflictAsync(this, ui, conflict, ct);

    private void CommunityOpen(object sender, System.Windows.RoutedEventArgs args)
    {
        ClientDocuments.CreateWindow(this, ui).ShowDialog();
    }

    private void GuideOpen(object sender, System.Windows.RoutedEventArgs args)
    {
        try
        {
            // UseShellExecute = true lets Process.Start hand the link to the system's default
            // handler instead of starting it as an executable.
            Process.Start(new ProcessStartInfo(Bravebex.Core.UserGuideLink.Create(AssemblyMetadata("QuickShareWebsiteUrl"), engine.State.Culture, "windows").AbsoluteUri)
            { UseShellExecute = true });
        }
        catch (Exception)
        {
            // A headless or default-browser-free machine should not crash the dashboard.
            System.Windows.MessageBox.Show(ui.T("GuideOpenFailed"), "QuickShare", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
    }

    private void NearbyOpen(object sender, System.Windows.RoutedEventArgs args)
    {
        new NearbyWindow(this, engine).ShowDialog();
    }

    private void PreferencesOpen(object sender, System.Windows.RoutedEventArgs args)
    {
        new TransferPreferencesWindow(this, engine).ShowDialog();
    }

    private async void ChangeCoordinator(object sender, System.Windows.RoutedEventArgs args)
    {
        // Catches every exception, because an exception leaving an async void handler would reach
        // the dispatcher.
        try { await ChangeCoordinatorAsync(); } catch (Exception ex) { connection.Text = ui.T(ClientEngine.Code(ex)); }
    }

    /// <summary>
    /// Relogin passes true to SignOutAsync, and plain sign-out passes false.
    /// </summary>
    private async void ReloginClick(object sender, System.Windows.RoutedEventArgs args) => await SignOutAsync(true);

    private async void SignOutClick(object sender, System.Windows.RoutedEventArgs args) => await SignOutAsync(false);

    private void ToggleWindowModeClick(object sender, System.Windows.RoutedEventArgs args) => ToggleWindowMode();

    private void HideToTrayClick(object sender, System.Windows.RoutedEventArgs args) => shell?.HideToTray();

    private async void ExitClick(object sender, System.Windows.RoutedEventArgs args) => await ExitAsync();

    private Task SignOutAsync() => SignOutAsync(false);

    /// <summary>
    /// ShowDialog blocks until the window closes, so the task is already complete when it is
    /// returned.
    /// </summary>
    private Task OpenNearbyAsync()
    {
        new NearbyWindow(this, engine).ShowDialog();
        return Task.CompletedTask;
    }

    private Task SwitchUserAsync() => SignOutAsync(true);

    private void PresenceRefresh()
    {
        // updatingPresence stays set while the items and selection are rebuilt. The enum's value
        // is used as the index, which matches when its values run 0, 1, 2 in GetValues order.
        updatingPresence = true;
        presenceSelector.ItemsSource = Enum.GetValues<UserPresence>()
            .Select(p => new PresenceChoice(p, ui.T("Presence" + p))).ToArray();
        presenceSelector.SelectedIndex = (int)engine.Presence; updatingPresence = false;
    }

    private Task ProfileReloginAsync() => SignOutAsync(true);

    private Task RetryConnectionAsync()
    {
        // Sets nextRestore to DateTime.MinValue before starting the connection check.
        nextRestore = DateTime.MinValue;
        StartConnectionCheck();
        return Task.CompletedTask;
    }

    /// <summary>
    /// A network change starts a connection check directly.
    /// </summary>
    private void NetworkChanged(object? sender, EventArgs args) => StartConnectionCheck();
}
