/*
 * Lets the user manage access to one of their own projects, both as access links and as per-group
 * permissions. The constructor builds a fixed layout, and two local functions fill it: ReloadAsync
 * fetches the owned projects and restores the selection, and each selection change runs
 * ShowProjectAsync, which rebuilds the link rows and group checkboxes from the engine. Every
 * action calls the engine and then ReloadAsync, so the window always redraws from freshly fetched
 * data. LinkEditor is a modal dialog that creates a link, reloads this window, then shows the new
 * link.
 */
using Qs.Client;
using Bravebex.Contracts;
using System.Windows;
using System.Windows.Controls;

namespace Bravebex.Desktop;

internal sealed class SharingWindow : Window
{
    private readonly ComboBox projects = new() { Name = "AccessProject", DisplayMemberPath = "Name", MinHeight = 36 };
    /// <summary>
    /// The error block also acts as a status line: it starts as the "Loading" label, is cleared
    /// after a successful reload, and shows the translated error code when loading or selection
    /// fails.
    /// </summary>
    private readonly TextBlock error; private readonly StackPanel rows = new(), groupRows = new();
    /// <summary>
    /// Only consulted when nothing is selected yet, because ReloadAsync prefers the current
    /// selection's Id.
    /// </summary>
    internal Guid? InitialProjectId { get; init; }
    internal SharingWindow(Window owner, ClientEngine engine)
    {
        Owner = owner; Ui ui = new(() => engine.State.Culture); Title = ui.T("SharingAccess"); Width = 860; Height = 760;
        MaxHeight = SystemParameters.WorkArea.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner; StackPanel content = new() { Margin = new(24) };
        Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; content.Children.Add(ui.Label("SharingAccessHelp")); SharingUi.Field(content, ui, "ProjectName", projects);
        error = ui.Label("Loading"); content.Children.Add(error);
        // This handler is the only path that fills the rows; the SelectedItem assignment in
        // ReloadAsync raises it when the chosen item changes.
        projects.SelectionChanged += async (_, _) => { try { await ShowProjectAsync(); } catch (Exception ex) { error.Text = ui.T(ClientEngine.Code(ex)); } };
        content.Children.Add(Ui.Flow(
            ui.Button("CreateAccessLink", () => { if (projects.SelectedItem is ProjectSettings project) LinkEditor(this, engine, project, ReloadAsync); return Task.CompletedTask; }),
            ui.Button("AccessGroups", () => { new AccessGroupsWindow(this, engine).ShowDialog(); return ReloadAsync(); }),
            ui.Button("Refresh", ReloadAsync)));
        content.Children.Add(rows);
        content.Children.Add(ui.Label("ProjectGroupAccess"));
        content.Children.Add(ui.Label("GroupAccessHelp"));
        content.Children.Add(groupRows);
        Loaded += async (_, _) => { try { await ReloadAsync(); } catch (Exception ex) { error.Text = ui.T(ClientEngine.Code(ex)); } };
        // Ends the constructor's statements; the local functions below capture engine, ui and the
        // fields.
        return;

        async Task ReloadAsync()
        {
            // Keeps the current selection across reloads and falls back to InitialProjectId on the
            // first load. If that Id is not in the new list, the first project is chosen, or null
            // when the list is empty.
            Guid? id = (projects.SelectedItem as ProjectSettings)?.Id ?? InitialProjectId;
            List<ProjectSettings> list = await engine.OwnedProjectsAsync();
            projects.ItemsSource = list;
            projects.SelectedItem = list.FirstOrDefault(p => p.Id == id) ?? list.FirstOrDefault();
            error.Text = "";
        }

        async Task ShowProjectAsync()
        {
            // Clearing before the fetch means that having no selection, or a failed fetch, leaves
            // no rows from the previous project.
            rows.Children.Clear(); groupRows.Children.Clear();
            if (projects.SelectedItem is not ProjectSettings project) return;
            List<AccessLinkInfo> links = await engine.GetAccessLinksAsync(project.Id); List<AccessGroupInfo> groups = await engine.GetAccessGroupsAsync();
            // The selection may change during the two awaits. In that case these results are
            // dropped and the newer call renders instead.
            if ((projects.SelectedItem as ProjectSettings)?.Id != project.Id) return;
            // Cleared again because an overlapping call may have rendered rows during the awaits,
            // which would otherwise appear twice.
            rows.Children.Clear(); groupRows.Children.Clear();
            foreach (AccessLinkInfo link in links)
            {
                StackPanel row = new() { Margin = new(0, 8, 0, 8) };
                row.Children.Add(new TextBlock
                {
                    Text = link.Name + " · "
                    + string.Join(" / ", new[] { SharePermission.Download, SharePermission.Upload }.Where(l => link.Permissions.HasFlag(l)).Select(p => ui.T(p.ToString())))
                    + " · " + ui.T(link.IsEnabled ? "Enabled" : "Disabled"),
                    TextWrapping = TextWrapping.Wrap,
                    FontWeight = System.Windows.FontWeights.SemiBold
                });
                row.Children.Add(new TextBlock
                {
                    Text = ui.T("LinkExpiry") + ": " + (link.ExpiresAtUtc?.ToLocalTime().ToString("g") ?? ui.T("Unlimited"))
                    + " · " + ui.T("LinkDownloads") + ": " + link.DownloadsStarted + " / " + (link.DownloadLimit?.ToString() ?? ui.T("Unlimited")),
                    TextWrapping = TextWrapping.Wrap
                });
                row.Children.Add(Ui.Flow(
                    ui.Button("BrowserShowLink", () => { BrowserLinkWindow.Show(this, engine, link.Id); return Task.CompletedTask; }),
                    ui.Button("RevokeLink", async () => { await engine.RevokeAccessLinkAsync(project.Id, link.Id); await ReloadAsync(); })));
                rows.Children.Add(row);
            }
            List<(Guid Id, CheckBox Download, CheckBox Upload, CheckBox Delete)> choices = [];
            foreach (AccessGroupInfo group in groups)
            {
                // A group without an entry in project.Groups counts as None, so all its boxes
                // start unchecked.
                SharePermission current = project.Groups.FirstOrDefault(g => g.GroupId == group.Id)?.Permissions ?? SharePermission.None;
                CheckBox download = ui.Check("Download", current.HasFlag(SharePermission.Download)), upload = ui.Check("Upload", current.HasFlag(SharePermission.Upload)),
                    delete = ui.Check("Delete", current.HasFlag(SharePermission.Delete));
                groupRows.Children.Add(new TextBlock { Text = group.Name, FontWeight = System.Windows.FontWeights.SemiBold, Margin = new(0, 12, 0, 0) });
                groupRows.Children.Add(Ui.Flow(download, upload, delete));
                choices.Add((group.Id, download, upload, delete));
            }
            if (groups.Count == 0) groupRows.Children.Add(ui.Label("AccessGroupsEmpty"));
            else groupRows.Children.Add(ui.Button("SaveGroupAccess", async () =>
            {
                // Checking Delete always adds Download: a group with only Delete checked sends
                // Delete|Download. Groups with nothing checked are left out of the list.
                List<GroupPermissionRequest> requests = choices.Select(c => new GroupPermissionRequest(c.Id,
                        (c.Download.IsChecked == true ? SharePermission.Download : SharePermission.None) | (c.Upload.IsChecked == true ? SharePermission.Upload : SharePermission.None) | (c.Delete.IsChecked == true ? SharePermission.Delete | SharePermission.Download : SharePermission.None)))
                    .Where(g => g.Permissions != SharePermission.None).ToList();
                // The project Version read at load time is sent along with the requests.
                await engine.SetProjectGroupsAsync(project.Id, new(project.Version, requests));
                // Reloading picks up the saved permissions and the project's new Version.
                await ReloadAsync();
            }));
        }
    }
    private static void LinkEditor(Window owner, ClientEngine engine, ProjectSettings project, Func<Task> reload)
    {
        Ui ui = new(() => engine.State.Culture); StackPanel content = new StackPanel { Margin = new(24) };
        content.Children.Add(ui.Label("LinkCapabilityHelp"));
        TextBox name = SharingUi.Input("", 100);
        SharingUi.Field(content, ui, "LinkName", name);
        CheckBox download = ui.Check("Download", true), upload = ui.Check("Upload", false);
        content.Children.Add(Ui.Flow(download, upload));
        content.Children.Add(ui.Label("UploadOnlyHelp"));
        TextBox folder = SharingUi.Input("", 1024);
        SharingUi.Field(content, ui, "LinkUploadFolder", folder);
        // Days defaults to 7 and the download limit starts empty; SharingForms.Link turns these
        // texts into the request.
        TextBox days = SharingUi.Input("7", 4);
        SharingUi.Field(content, ui, "LinkDays", days);
        TextBox limit = SharingUi.Input("", 7);
        SharingUi.Field(content, ui, "LinkDownloadLimit", limit);
        content.Children.Add(ui.Label("LinkLimitHelp"));
        // The dialog is created before the button is added so that the button's handler can close
        // it; the button still appears because it is added to the same content panel.
        Window dialog = SharingUi.Dialog(owner, ui, "CreateAccessLink", content, 720);
        content.Children.Add(ui.Button("CreateAccessLink", async () =>
        {
            AccessLinkRequest request = SharingForms.Link(name.Text, download.IsChecked == true, upload.IsChecked == true, days.Text, limit.Text, folder.Text);
            AccessLinkInfo result = await engine.CreateAccessLinkAsync(project.Id, request);
            // The dialog closes before the reload, and the new link is shown only after the owner
            // window has refreshed.
            dialog.Close();
            await reload();
            BrowserLinkWindow.Show(owner, engine, result.Id);
        }));
        dialog.ShowDialog();
    }
}
