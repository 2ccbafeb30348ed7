/*
 * Builds a scrolling dialog that loads one project's settings into controls and sends the edited
 * values back through engine.UpdateAccountProjectAsync when Save is pressed. The audience, the
 * common permission boxes, the password action and the per-user grid are linked by event handlers,
 * so each stays consistent with the others while editing. Saving disables the form, blocks closing
 * until the request ends, and either closes the window or shows a localized error code.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Qs.Client;
using Bravebex.Contracts;

namespace Bravebex.Desktop;

/// <summary>
/// Edits a single ProjectSettings; all controls and handlers are local to the constructor, so the
/// closures share the pending and completed flags.
/// </summary>
internal sealed class AccountProjectWindow : Window
{
    internal AccountProjectWindow(ClientEngine engine, ProjectSettings project)
    {
        // Sets the Window style explicitly, because WPF does not apply an implicit typeof(Window)
        // style to a derived window class.
        Style = (Style)Application.Current.FindResource(typeof(Window));
        var ui = new Ui(() => engine.State.Culture);
        Title = ui.T("EditProject");
        Width = 850;
        Height = 800;
        MinWidth = 600;
        MinHeight = 500;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var body = new StackPanel { Margin = new Thickness(24) };
        Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        body.Children.Add(ProfilePanel.Text(Title, 24, true, "#182838", ""));
        body.Children.Add(ui.Label("WebRootsHint"));
        var name = new TextBox { Name = "AccountProjectName", Text = project.Name, MaxLength = 255 };
        // Combo items follow ShareAudience order, so index 0 is Everyone and 1 is SelectedUsers;
        // Save casts the index straight back to the enum.
        var audience = new ComboBox { ItemsSource = new[] { ui.T("Everyone"), ui.T("SelectedUsers") }, SelectedIndex = (int)project.Audience };
        var published = ui.Check("Published", project.IsEnabled);
        body.Children.Add(ui.Field("ProjectName", name)); body.Children.Add(ui.Field("Audience", audience)); body.Children.Add(published);
        var download = ui.Check("Download", project.PublicPermissions.HasFlag(SharePermission.Download));
        var upload = ui.Check("Upload", project.PublicPermissions.HasFlag(SharePermission.Upload));
        var delete = ui.Check("Delete", project.PublicPermissions.HasFlag(SharePermission.Delete));
        // Delete implies Download: checking Delete also checks Download, and unchecking Download
        // clears Delete.
        delete.Checked += (_, _) => download.IsChecked = true;
        download.Unchecked += (_, _) => delete.IsChecked = false;
        // The common permissions can be edited only when the audience is Everyone. The
        // first call sets the initial state.
        void Sync() => upload.IsEnabled = delete.IsEnabled = download.IsEnabled = audience.SelectedIndex == (int)ShareAudience.Everyone;
        audience.SelectionChanged += (_, _) => Sync(); Sync();
        body.Children.Add(ui.Label("CommonPermissions")); body.Children.Add(Ui.Flow(download, upload, delete));
        var passwordOptions = ProjectPasswordOption.For(project.RequiresPassword);
        var passwordAction = new ComboBox { ItemsSource = passwordOptions.Select(option => ui.T(option.LabelKey)).ToArray(), SelectedIndex = 0 };
        var password = new PasswordBox { MaxLength = 256, IsEnabled = false };
        // Clearing on every change keeps a typed password from being sent with an action other
        // than "set", the only action that enables the box.
        passwordAction.SelectionChanged += (_, _) => { password.Clear(); password.IsEnabled = passwordOptions[passwordAction.SelectedIndex].Action == "set"; };
        body.Children.Add(ui.Field("Password", passwordAction));
        body.Children.Add(password);
        body.Children.Add(ui.Label("ProjectPasswordHint"));
        body.Children.Add(ui.Label("PasswordlessPrivateHelp"));
        // Only direct grants are loaded; grants with FromGroup set are neither shown nor included
        // in the save request.
        var grants = new ObservableCollection<LocalGrant>(project.Grants.Where(g => !g.FromGroup).Select(g => new LocalGrant { UserId = g.UserId, UserName = g.UserName, Download = g.Permissions.HasFlag(SharePermission.Download), Upload = g.Permissions.HasFlag(SharePermission.Upload), Delete = g.Permissions.HasFlag(SharePermission.Delete) }));
        var grid = new DataGrid { ItemsSource = grants, Height = 175, SelectionMode = DataGridSelectionMode.Single, CanUserAddRows = false };
        ui.Column(grid, "UserName", "UserName", 3); grid.Columns[0].IsReadOnly = true;
        // PropertyChanged makes each checkbox click write to its LocalGrant at once, instead of
        // waiting for the cell to lose focus.
        foreach (var permission in new[] { "Download", "Upload", "Delete" }) grid.Columns.Add(new DataGridCheckBoxColumn { Header = ui.T(permission), Binding = new System.Windows.Data.Binding(permission) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged }, Width = new DataGridLength(1, DataGridLengthUnitType.Star), MinWidth = 100 });
        body.Children.Add(ui.Label("IndividualPermissions")); body.Children.Add(grid);
        var userName = new TextBox { Name = "AccountGrantUserName", Width = 300, MaxLength = 256 };
        body.Children.Add(Ui.Flow(ui.Field("UserName", userName),
                                  ui.Button("AddUser", async () =>
                                  {
                                      var user = await engine.ResolveAccountUserAsync(userName.Text);
                                      // An already listed user is skipped, and a new user starts
                                      // with Download only.
                                      if (grants.All(g => g.UserId != user.Id)) grants.Add(new LocalGrant { UserId = user.Id, UserName = user.UserName, Download = true });
                                      userName.Clear();
                                  }),
                                  ui.Button("Remove", () => { if (grid.SelectedItem is LocalGrant g) grants.Remove(g); return Task.CompletedTask; })));
        // One excluded path per line; Save splits the text on CR and LF.
        var exclusions = new TextBox { Text = string.Join(Environment.NewLine, project.ExcludedPaths), AcceptsReturn = true, Height = 110, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        body.Children.Add(ui.Field("ExcludedPaths", exclusions));
        body.Children.Add(ui.Label("ExcludedPathsHelp"));
        var error = ProfilePanel.Text("", 14, false, "#A93136", "");
        error.Name = "AccountProjectError";
        body.Children.Add(error);
        var pending = false; var completed = false;
        body.Children.Add(Ui.Flow(ui.Button("Save", async () =>
        {
            // Commits the cell edit and then the row edit, so a checkbox still being edited
            // reaches grants before they are read.
            grid.CommitEdit(DataGridEditingUnit.Cell, true); grid.CommitEdit(DataGridEditingUnit.Row, true); pending = true; body.IsEnabled = false;
            // SelectedUsers sends no common permissions. Otherwise the boxes are combined, and
            // Delete adds Download as well: Upload plus Delete gives Upload|Download|Delete.
            // Exclusions are trimmed and empty lines dropped, so "a", "", " b " becomes ["a","b"].
            // The text in the password box is always sent, whatever action is chosen.
            try { var permissions = audience.SelectedIndex == (int)ShareAudience.SelectedUsers ? SharePermission.None : (download.IsChecked == true ? SharePermission.Download : SharePermission.None) | (upload.IsChecked == true ? SharePermission.Upload : SharePermission.None) | (delete.IsChecked == true ? SharePermission.Download | SharePermission.Delete : SharePermission.None); await engine.UpdateAccountProjectAsync(project.Id, new UpdateProjectSettings(project.Version, name.Text.Trim(), (ShareAudience)audience.SelectedIndex, permissions, published.IsChecked == true, passwordOptions[passwordAction.SelectedIndex].Action, password.Password, grants.Select(g => new UserPermissionRequest(g.UserId, g.Permissions)).ToList(), exclusions.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList())); completed = true; Close(); }
            catch (Exception ex) { error.Text = ui.T(ClientEngine.Code(ex)); }
            finally { pending = false; body.IsEnabled = true; }
        }),
                                  ui.Button("Cancel", () => { Close(); return Task.CompletedTask; })));
        // While a save runs, closing is refused. completed is set before Close() is called after a
        // successful save, so that close is let through even though pending is still true.
        Closing += (_, e) => { if (pending && !completed) e.Cancel = true; };
        // Clears the password box when the window closes.
        Closed += (_, _) => password.Clear();
    }
}
