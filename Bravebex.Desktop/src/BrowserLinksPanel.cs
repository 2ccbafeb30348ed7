/*
 * Lists the signed-in user's owned projects that have a browser link, sorted by name, with copy,
 * show and disable actions on the selected row. One local Refresh function loads them from the
 * engine. It runs on load, every five seconds while loaded if no UI action is pending, after a
 * link is disabled, after the sharing dialog closes, and from the Refresh button. The loading
 * flag, the signature string and the grid selection are closure state shared by all these
 * handlers.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Qs.Client;
using Bravebex.Contracts;

namespace Bravebex.Desktop;

internal sealed partial class BrowserLinksPanel : UserControl
{
    /// <summary>
    /// Keeps the full settings so actions can use the project's id, version and link id.
    /// </summary>
    sealed record LinkRow(ProjectSettings Value, string Name, string Link, string Status);

    internal BrowserLinksPanel(ClientEngine engine, Ui ui)
    {
        DataGrid grid = new() { Name = "BrowserLinkProjects", IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single };
        ui.Column(grid, "Name", "ProjectName", 2);
        ui.Column(grid, "Link", "BrowserFullLink", 4);
        ui.Column(grid, "Status", "Status", 1);
        TextBlock error = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8), Foreground = ThemeManager.Get("ErrorBrush") };
        TextBlock empty = ui.Label("BrowserLinksEmpty");
        bool loading = false;
        // Culture plus the serialized projects from the last rebuild; an empty value forces the
        // next refresh to rebuild.
        string signature = "";
        TextBlock copied = ui.Label("BrowserLinkCopied");
        copied.Name = "BrowserLinkCopyStatus";
        copied.Visibility = Visibility.Collapsed;
        Button copy = ui.Button("BrowserCopyLink", () =>
        {
            if (grid.SelectedItem is LinkRow row)
            {
                Clipboard.SetText(row.Link);
                copied.Visibility = Visibility.Visible;
            }
            return Task.CompletedTask;
        });
        Button show = ui.Button("BrowserShowLink", () =>
        {
            if (grid.SelectedItem is LinkRow row)
                BrowserLinkWindow.Show(Window.GetWindow(this), engine, row.Value.BrowserLinkId!.Value);
            return Task.CompletedTask;
        });
        // Assigned in two steps because the revoke handler calls Refresh, which reaches
        // UpdateButtons and reads revoke, and C# needs the variable definitely assigned before
        // that lambda is created.
        Button revoke = null!;
        revoke = ui.Button("BrowserDisableLink", async () =>
        {
            if (grid.SelectedItem is LinkRow row)
                await engine.SetBrowserLinkAsync(row.Value.Id, row.Value.Version, false);
            // Refreshes even when no row was selected.
            await Refresh();
        });
        grid.SelectionChanged += (_, _) =>
        {
            copied.Visibility = Visibility.Collapsed;
            UpdateButtons();
        };
        StackPanel top = new();
        top.Children.Add(ui.Label("BrowserLinksHelp"));
        top.Children.Add(ui.Button("SharingAccess", () =>
        {
            new SharingWindow(Window.GetWindow(this), engine).ShowDialog();
            return Refresh();
        }));
        top.Children.Add(Ui.Flow(copy, show, revoke, ui.Button("Refresh", Refresh)));
        top.Children.Add(copied);
        top.Children.Add(error);
        top.Children.Add(empty);
        Content = Ui.Panel(top, grid);
        UpdateButtons();
        DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(5) };
        timer.Tick += async (_, _) =>
        {
            // Ticks are skipped while any UI action is pending.
            if (Ui.PendingActions == 0) await Refresh();
        };
        Loaded += async (_, _) =>
        {
            timer.Start();
            await Refresh();
        };
        Unloaded += (_, _) => timer.Stop();

        // Actions are enabled only when signed in, a row is selected and no action is pending.
        void UpdateButtons() =>
            copy.IsEnabled = show.IsEnabled = revoke.IsEnabled =
                engine.IsAuthenticated && grid.SelectedItem is LinkRow && Ui.PendingActions == 0;

        async Task Refresh()
        {
            // A call that arrives during a load is dropped, not queued.
            if (loading) return;
            // On sign-out the rows and signature are cleared, so the next sign-in rebuilds the
            // grid.
            if (!engine.IsAuthenticated)
            {
                grid.ItemsSource = null;
                signature = "";
                empty.Visibility = Visibility.Visible;
                UpdateButtons();
                return;
            }
            loading = true;
            // Captured before the await; if the user signs out or the account changes during the
            // fetch, the result is discarded.
            string? account = engine.State.Token?.UserId;
            try
            {
                ProjectSettings[] projects = (await engine.OwnedProjectsAsync())
                    .Where(HasBrowserLink).OrderBy(p => p.Name).ToArray();
                if (!engine.IsAuthenticated || account != engine.State.Token?.UserId) return;
                // A culture change alone alters the signature, so the status texts are translated
                // again even when the projects are the same.
                string current = engine.State.Culture + JsonSerializer.Serialize(projects);
                if (signature != current)
                {
                    Guid? selected = (grid.SelectedItem as LinkRow)?.Value.Id;
                    LinkRow[] rows = projects.Select(p => new LinkRow(p, p.Name,
                        BrowserDownloadProtocol.Link(p.BrowserLinkId!.Value),
                        ui.T(p.IsEnabled ? "Published" : "Unpublished"))).ToArray();
                    grid.ItemsSource = rows;
                    // Reselects the same project by id, or clears the selection if that project is
                    // gone.
                    grid.SelectedItem = rows.FirstOrDefault(r => r.Value.Id == selected);
                    signature = current;
                }
                empty.Visibility = projects.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                error.Text = "";
            }
            catch (Exception ex)
            {
                // The exception is shown as a translated error code, and the rows already listed
                // stay as they were.
                error.Text = ui.T(ClientEngine.Code(ex));
            }
            finally
            {
                loading = false;
                UpdateButtons();
            }
        }
    }
}

internal sealed partial class BrowserLinksPanel
{
    /// <summary>
    /// A project counts as having a link when its link id is set.
    /// </summary>
    static bool HasBrowserLink(ProjectSettings project) => project.BrowserLinkId is not null;
}
