/*
 * Shows one page at a time of a project's remote file listing, fetched through the engine, and
 * lets the user page through it, refresh it or delete the selected entry. All state lives in
 * locals captured by the constructor's closures, and every button plus the Loaded event funnels
 * through Load. The loading flag stops Load calls from overlapping. Closing the window cancels the
 * shared token, so a fetch still in flight ends quietly instead of updating the closed window.
 */
using System.Windows;
using System.Windows.Controls;
using Qs.Client;

namespace Bravebex.Desktop;

sealed class AccountFilesWindow : Window
{
    internal AccountFilesWindow(ClientEngine engine, Guid project, string name)
    {
        Style = (Style)Application.Current.FindResource(typeof(Window));
        var ui = new Ui(() => engine.State.Culture); Title = ui.T("Files") + " · " + name; Width = 850; Height = 640; MinWidth = 600; MinHeight = 440; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // page and pages start at 1 and are overwritten by each listing the server returns.
        // loading is the re-entry guard for Load.
        var cancellation = new CancellationTokenSource(); var page = 1; var pages = 1; var loading = false;
        var grid = new DataGrid { IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single }; ui.Column(grid, nameof(FileRow.Path), "Path", 4); ui.Column(grid, nameof(FileRow.Type), "Type", 1); ui.Column(grid, nameof(FileRow.Size), "Size", 1);
        // The buttons are declared before they are assigned because Load's finally block refers to
        // them, and the buttons' own handlers call Load.
        var error = ProfilePanel.Text("", 14, false, "#A93136"); var position = ProfilePanel.Text("", 14); Button previous = null!, next = null!;
        // Clamped at 1, so on page 1 this reloads page 1 again.
        previous = ui.Button("Previous", async () => { page = Math.Max(1, page - 1); await Load(); });
        next = ui.Button("Next", async () => { page = Math.Min(pages, page + 1); await Load(); });
        async Task Load()
        {
            // A call made while another load is still running returns at once and loads nothing.
            if (loading) return;
            loading = true;
            try
            {
                var listing = await engine.GetAccountFilesAsync(project, page, cancellation.Token);
                // The window was closed while the request was awaited, so the results are dropped
                // and the controls are left alone.
                if (cancellation.IsCancellationRequested) return;
                // The page numbers the server reports replace the requested ones, and a successful
                // load clears any earlier error.
                page = listing.Page; pages = listing.TotalPages; error.Text = "";
                // Directories get an empty Size cell. Files show their size as formatted by
                // ProfilePanel.Size.
                grid.ItemsSource = listing.Items.Select(e => new FileRow(e, e.RelativePath, ui.T(e.IsDirectory ? "Folder" : "File"), e.IsDirectory ? "" : ProfilePanel.Size(e.Size))).ToList();
                position.Text = $"{page} / {pages}";
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
            catch (Exception exception) { error.Text = ui.T(ClientEngine.Code(exception)); }
            finally
            {
                loading = false;
                // Recomputes navigation after success or failure: on page 2 of 3 both buttons are
                // enabled, and on page 1 of 1 neither is.
                previous.IsEnabled = page > 1; next.IsEnabled = page < pages;
                // Applies the same enablement again as a queued dispatcher operation, so it runs
                // after the current work.
                Dispatcher.BeginInvoke(() => { previous.IsEnabled = page > 1; next.IsEnabled = page < pages; });
            }
        }
        async Task Delete()
        {
            // Does nothing unless a row is selected and the user answers Yes to the warning.
            if (grid.SelectedItem is not FileRow row || MessageBox.Show(ui.T("DeleteRemoteConfirm") + "\n" + row.Path, "QuickShare", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // Reloads the listing after deleting, then replaces the error line with the
            // offline-command hint.
            await engine.DeleteAccountFileAsync(project, row.Value.RelativePath, cancellation.Token); await Load(); error.Text = ui.T("OfflineCommandHint");
        }
        Content = Ui.Panel(new StackPanel { Children = { ui.Label("OfflineCommandHint"), error, Ui.Flow(previous, position, next, ui.Button("Refresh", Load), ui.Button("Delete", Delete)) } }, grid);
        Loaded += async (_, _) => await Load();
        // Cancels before disposing, so pending calls see the cancellation before the source goes
        // away.
        Closed += (_, _) => { cancellation.Cancel(); cancellation.Dispose(); };
    }

    /// <summary>
    /// Keeps the original entry so Delete can send its RelativePath. The other fields are display
    /// text.
    /// </summary>
    record FileRow(Bravebex.Contracts.ShareEntryRequest Value, string Path, string Type, string Size);
}
