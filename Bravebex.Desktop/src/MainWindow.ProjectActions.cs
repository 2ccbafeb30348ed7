/*
 * Builds the two action areas of the main window: a toolbar of local project actions (unpublish,
 * browser links, delete, edit, publish, add and review) and a tab page for a remote share (refresh
 * its file list, download, delete a remote file, pick an upload folder and queue an upload). Every
 * click handler is wrapped in WhenConnected, and the work goes through the shared engine. The
 * remote handlers share a remoteGeneration counter and the manifest fields. A result that arrives
 * after an await is dropped if a newer request has started, the access token has changed or the
 * remote selection has moved. Selection changes on the lists call RefreshActions.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Qs.Client;
using Bravebex.Contracts;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using Control = System.Windows.Controls.Control;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace Bravebex.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Places the buttons in a Grid with one auto-width column each, in the order of the cells
    /// array. It also subscribes to local.SelectionChanged and projectPage.SizeChanged.
    /// </summary>
    Grid LocalSelectionActions()
    {
        var bar = new Grid();
        var unpublish = ActionButton("Unpublish", MaterialSymbols.PublicOffGlyph(), Secondary);
        unpublish.SetResourceReference(ToolTipProperty, "Unpublish");
        unpublish.Click += WhenConnected(async () =>
        {
            // Acts only on SelectedItem, the first selected row, even when several rows are
            // selected.
            if (local.SelectedItem is ProjectRow row) await engine.UnpublishAsync(row.Value.Id);
        });

        // Shared by the enable and disable buttons. It passes the row's current version with the
        // new state. It hides the "copied" marker because the link may change. The list is
        // refreshed before a link window opens, and that window opens only when the returned
        // settings carry a link id.
        async Task ToggleBrowserLinkAsync(bool enabled)
        {
            if (local.SelectedItem is not ProjectRow row) return;
            copied.Visibility = Visibility.Collapsed;
            var settings = await engine.SetBrowserLinkAsync(row.Value.Id, row.Value.Version, enabled);
            Refresh();
            if (settings.BrowserLinkId is { } linkId) BrowserLinkWindow.Show(this, engine, linkId);
        }

        var enableLink = ActionButton("Link", MaterialSymbols.LinkGlyph(), Secondary);
        enableLink.SetResourceReference(ToolTipProperty, "EnableBrowserLink");
        enableLink.Click += WhenConnected(() => ToggleBrowserLinkAsync(true));
        var disableLink = ActionButton("LinkOff", MaterialSymbols.LinkOffGlyph(), Secondary);
        disableLink.SetResourceReference(ToolTipProperty, "DisableBrowserLink");
        disableLink.Click += WhenConnected(() => ToggleBrowserLinkAsync(false));
        var copyLink = ActionButton("Copy", MaterialSymbols.CopyGlyph(), Secondary);
        copyLink.SetResourceReference(ToolTipProperty, "CopyBrowserLink");
        copyLink.Click += WhenConnected(() =>
        {
            // Copies only when exactly one row is selected and that row has a link id; otherwise
            // the click does nothing. The handler returns Task.CompletedTask because WhenConnected
            // takes a Task-returning delegate.
            if (local.SelectedItems.Count == 1 && local.SelectedItem is ProjectRow { Value.BrowserLinkId: { } linkId })
            {
                Clipboard.SetText(BrowserDownloadProtocol.Link(linkId));
                copied.Visibility = Visibility.Visible;
            }
            return Task.CompletedTask;
        });
        var remove = ActionButton("Close", MaterialSymbols.DeleteGlyph(), Secondary);
        remove.SetResourceReference(ToolTipProperty, "Delete");
        remove.Click += WhenConnected(async () =>
        {
            // Stops when nothing is selected or the answer is anything but Yes. No is the default
            // button. The prompt lists the project names one per line below the localized
            // question.
            if (local.SelectedItems.Cast<ProjectRow>().Select(p => p.Value).ToArray() is not { Length: > 0 } projects ||
                MessageBox.Show(this, ui.T("DeleteProjectsConfirm") + "\n\n" + string.Join("\n", projects.Select(p => p.Name)), "QuickShare", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            await engine.DeleteProjectsAsync(projects.Select(p => p.Id));
            // Editor windows are keyed by project id, so any open editor of a deleted project is
            // closed after the delete completes.
            foreach (var project in projects)
                if (projectEditors.TryGetValue(project.Id, out var other)) other.Close();
            Refresh();
        });
        local.SelectionChanged += (_, _) =>
        {
            // Keeps the "copied" marker tied to the row whose link was copied.
            copied.Visibility = Visibility.Collapsed;
            RefreshActions();
        };
        var settings = ActionButton("Tune", MaterialSymbols.BuildGlyph(), Secondary);
        settings.SetResourceReference(ToolTipProperty, "EditProject");
        settings.Click += WhenConnected(() => Edit(null));
        var publishAll = ActionButton("UntitledRound", MaterialSymbols.PublicGlyph(), Primary);
        publishAll.SetResourceReference(ToolTipProperty, "PublishAll");
        publishAll.Click += WhenConnected(async () => await engine.PublishAllAsync());
        var addFiles = ActionButton("Add", MaterialSymbols.AddGlyph(), Secondary);
        addFiles.SetResourceReference(ToolTipProperty, "AddFiles");
        addFiles.Click += WhenConnected(() => AddProjectPathsAsync(false));
        var addFolder = ActionButton("Folder", MaterialSymbols.CreateNewFolderGlyph(), Secondary);
        addFolder.SetResourceReference(ToolTipProperty, "AddFolder");
        addFolder.Click += WhenConnected(() => AddProjectPathsAsync(true));
        var review = ActionButton("Review", MaterialSymbols.QueueGlyph(), Secondary);
        review.SetResourceReference(ToolTipProperty, "ReviewNewFiles");
        review.Click += WhenConnected(() => ReviewNewFilesAsync(true));
        // Keeps the page at least as tall as the toolbar plus the content's minimum height.
        projectPage.SizeChanged += (_, _) => projectPage.MinHeight = toolbar.ActualHeight + content.MinHeight;

        var cells = new[] { unpublish, enableLink, disableLink, copyLink, remove, settings, publishAll, addFiles, addFolder, review };
        for (var i = 0; i < cells.Length; i++)
        {
            bar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            Grid.SetColumn(cells[i], i);
            bar.Children.Add(cells[i]);
        }
        return bar;
    }

    /// <summary>
    /// The first call builds the page, wires its handlers and caches it under NextTabName. Later
    /// calls return the cached page after CollapseIdlePickers, so the handlers are attached once
    /// per cached page.
    /// </summary>
    Control ActionContent()
    {
        if (this.CachedPage(NextTabName) is { } cached)
        {
            CollapseIdlePickers(cached);
            return cached;
        }
        var area = new Grid();
        var actions = new WrapPanel { Margin = new Thickness(Gap) };
        var upload = new StackPanel { Margin = new Thickness(Gap, Gap, Gap * 2, Gap * 2) };
        void syncSize()
        {
            // A fixed 200 plus both panels' current heights; for example, actions 40 and upload
            // 120 give 360.
            area.MinHeight = 200 + actions.ActualHeight + upload.ActualHeight;
        }
        areaHost.SizeChanged += (_, _) => syncSize();
        actions.SizeChanged += (_, _) => syncSize();

        var refresh = ActionButton("Symbol", MaterialSymbols.RefreshGlyph(), Secondary);
        refresh.SetResourceReference(ToolTipProperty, "Refresh");
        refresh.Click += WhenConnected(async () =>
        {
            if (remote.SelectedItem is not RemoteRow row) return;
            // Bumping the generation and capturing the token before the await lets the check below
            // discard stale results. If refresh is clicked twice on a project, the first reply
            // sees generation 1 against 2 and is ignored.
            var generation = ++remoteGeneration;
            var token = engine.State.Token?.AccessToken;
            // Without the List permission the server is not asked, and the manifest becomes empty.
            var nextManifest = row.Value.Permissions.HasFlag(SharePermission.List)
                ? await engine.EntriesAsync(row.Value.Id, Secret)
                : new List<ShareEntryRequest>();
            if (generation != remoteGeneration || !engine.IsAuthenticated || token != engine.State.Token?.AccessToken || (remote.SelectedItem as RemoteRow)?.Value.Id != row.Value.Id) return;
            manifest = nextManifest;
            // Records which project the manifest belongs to.
            manifestProject = row.Value.Id;
            RenderFiles();
        });
        var download = ActionButton("Download", MaterialSymbols.DownloadGlyph(), Primary);
        download.SetResourceReference(ToolTipProperty, "Download");
        download.Click += WhenConnected(() => Download(false));
        var downloadTo = ActionButton("DownloadTo", MaterialSymbols.DownloadGlyph(), Secondary);
        downloadTo.SetResourceReference(ToolTipProperty, "DownloadTo");
        downloadTo.Click += WhenConnected(() => Download(true));
        var remove = ActionButton("Close", MaterialSymbols.DeleteGlyph(), Secondary, ActionJelly.CloseSpring);
        remove.ToolTip = ui.T("Delete");
        remove.Click += WhenConnected(async () =>
        {
            // Needs a selected remote project, a selected file row and a Yes answer; otherwise
            // nothing is deleted.
            if (SelectedProject() is not { } project || files.SelectedItem is not FileRow file ||
                MessageBox.Show(ui.T("DeleteRemoteConfirm") + "\n" + file.RelativePath, "QuickShare", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            var generation = ++remoteGeneration;
            var token = engine.State.Token?.AccessToken;
            // Read once so that the delete and the reload that follows use the same secret.
            var secret = Secret;
            await engine.DeleteAsync(project, file.RelativePath, secret);
            var nextManifest = await engine.EntriesAsync(project.Id, secret);
            // Same stale-result guard as refresh; the manifest is reloaded only after the delete
            // call returns.
            if (generation != remoteGeneration || !engine.IsAuthenticated || token != engine.State.Token?.AccessToken || (remote.SelectedItem as RemoteRow)?.Value.Id != project.Id) return;
            manifest = nextManifest;
            RenderFiles();
        });

        browse.Click += WhenConnected(async () =>
        {
            // With no remote project selected, this throws a ClientException that carries the
            // resource name of the message.
            if (remote.SelectedItem is not RemoteRow parent) throw new ClientException(nameof(Qs.Localization.UiResources.ChooseUploadProject));
            var folders = await engine.UploadFoldersAsync(parent.Value.Id, Secret);
            // Drops the folder list if the user picked another project while it loaded.
            if ((remote.SelectedItem as RemoteRow)?.Value.Id != parent.Value.Id) return;
            var dialog = new UploadFolderWindow(ui, parent.Value.Name, folders, uploadPath.Text.Trim()) { Owner = this };
            // A trailing slash is appended to the chosen path.
            if (dialog.ShowDialog() == true) uploadPath.Text = dialog.SelectedPath + "/";
        });
        pick.Click += WhenConnected(async () =>
        {
            if (remote.SelectedItem is not RemoteRow project) throw new ClientException(nameof(Qs.Localization.UiResources.ChooseUploadProject));
            // Both a selected project and a non-blank destination are required before the file
            // dialog opens.
            if (string.IsNullOrWhiteSpace(uploadPath.Text)) throw new ClientException(nameof(Qs.Localization.UiResources.ChooseUploadDestination));
            var dialog = new OpenFileDialog();
            if (dialog.ShowDialog(this) != true) return;
            // The server path comes from the typed destination and the chosen file's name via
            // ProjectPaths.UploadDestination.
            await engine.QueueUploadAsync(project.Value, dialog.FileName, ProjectPaths.UploadDestination(uploadPath.Text, dialog.FileName), Secret);
            // Switches to the transfers tab once the upload is queued.
            tabs.SelectedIndex = (int)MainTab.Transfers;
        });
        remote.SelectionChanged += (_, _) => RemoteSelectionChanged();
        files.SelectionChanged += (_, _) => RefreshActions();

        // The buttons are added to the WrapPanel in this array's order.
        var cells = new[] { refresh, download, downloadTo, remove };
        for (var i = 0; i < cells.Length; i++)
        {
            Grid.SetColumn(cells[i], i);
            actions.Children.Add(cells[i]);
        }
        uploadPath.Margin = new Thickness(0, 0, 0, 6);
        upload.Children.Add(uploadPath);
        upload.Children.Add(browse);
        upload.Children.Add(pick);
        var layout = new DockPanel { LastChildFill = true };
        // Upload is docked first, so it sits lowest. Actions sits above it, and area, added last,
        // fills the rest because LastChildFill is true.
        DockPanel.SetDock(upload, Dock.Bottom);
        DockPanel.SetDock(actions, Dock.Bottom);
        layout.Children.Add(upload);
        layout.Children.Add(actions);
        layout.Children.Add(area);
        // Wraps the layout in a LongScrollViewer and stores it, so later calls reuse this page
        // instead of building it again.
        return this.CachePage(NextTabName, new LongScrollViewer { Focusable = false, Content = layout });
    }

    /// <summary>
    /// Lists every flag contained in the value, localized and comma separated.
    /// </summary>
    string PermissionsText(SharePermission value) =>
        string.Join(", ", Enum.GetValues<SharePermission>().Where(p => p != SharePermission.None && value.HasFlag(p)).Select(p => ui.T(p.ToString())));
}
