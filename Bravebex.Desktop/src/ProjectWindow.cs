using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Bravebex.Contracts;
using Qs.Client;

namespace Bravebex.Desktop;

/// <summary>
/// Creates or edits one local project: its name, roots, audience, common permissions, password,
/// individual grants and excluded paths. The window closes itself once the save has finished.
/// </summary>
internal sealed class ProjectWindow : Window
{
    internal ProjectWindow(Ui ui, ClientEngine engine, LocalProject project)
    {
        // The window takes the application's shared Window style, which a control created in code
        // does not pick up by itself.
        Style = (Style)Application.Current.FindResource(typeof(Window));
        // A project the engine does not hold yet is created by the save.
        Title = ui.T(engine.Snapshot().Projects.Any(p => p.Id == project.Id) ? "EditProject" : "CreateProject");
        // Capping the height at the work area keeps the window on screen; the ScrollViewer below
        // scrolls anything taller.
        Width = 850; Height = 860; MinWidth = 600; MinHeight = 500; MaxHeight = SystemParameters.WorkArea.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var body = new StackPanel { Margin = new(24) };
        Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var name = new TextBox { Name = "ProjectNameInput", Text = project.Name, MaxLength = 255 };
        body.Children.Add(ui.Field("ProjectName", name));
        var roots = new ObservableCollection<LocalRoot>(project.Roots);
        var rootList = new ListBox { ItemsSource = roots, DisplayMemberPath = nameof(LocalRoot.Path), Height = 120 };
        // Each new root is named by its file or folder name, unique among the roots.
        void AddRoots(IEnumerable<string> paths) { foreach (var path in paths.Where(p => roots.All(r => !r.Path.Equals(Path.TrimEndingDirectorySeparator(p), StringComparison.OrdinalIgnoreCase)))) roots.Add(LocalFiles.Root(path, roots)); }
        body.Children.Add(ui.Label("ProjectRoots")); body.Children.Add(rootList);
        body.Children.Add(Ui.Flow(
            ui.Button("AddFiles", () => { var dialog = new OpenFileDialog { Multiselect = true }; if (dialog.ShowDialog(this) == true) AddRoots(dialog.FileNames); return Task.CompletedTask; }),
            ui.Button("AddFolder", () => { var dialog = new OpenFolderDialog { Multiselect = true }; if (dialog.ShowDialog(this) == true) AddRoots(dialog.FolderNames); return Task.CompletedTask; }),
            ui.Button("Remove", () => { if (rootList.SelectedItem is LocalRoot root) roots.Remove(root); return Task.CompletedTask; })));
        // The item order must match the ShareAudience values, since the index is cast to and from
        // the enum here and at save.
        var audience = new ComboBox { ItemsSource = new[] { ui.T("Everyone"), ui.T("SelectedUsers") }, SelectedIndex = (int)project.Audience };
        body.Children.Add(ui.Field("Audience", audience));
        var download = ui.Check("Download", project.PublicPermissions.HasFlag(SharePermission.Download));
        var upload = ui.Check("Upload", project.PublicPermissions.HasFlag(SharePermission.Upload));
        var delete = ui.Check("Delete", project.PublicPermissions.HasFlag(SharePermission.Delete));
        // Delete implies Download; the common permissions apply only to the audience Everyone.
        delete.Checked += (_, _) => download.IsChecked = true;
        // With the Checked handler above, Delete is never left ticked without Download.
        download.Unchecked += (_, _) => delete.IsChecked = false;
        // The boxes are only disabled, not cleared, for SelectedUsers; the save ignores their
        // values for that audience.
        void Sync() => upload.IsEnabled = delete.IsEnabled = download.IsEnabled = audience.SelectedIndex == (int)ShareAudience.Everyone;
        audience.SelectionChanged += (_, _) => Sync(); Sync();
        body.Children.Add(ui.Label("CommonPermissions")); body.Children.Add(Ui.Flow(download, upload, delete));
        var passwordOptions = ProjectPasswordOption.For(project.RequiresPassword);
        var passwordAction = new ComboBox { ItemsSource = passwordOptions.Select(option => ui.T(option.LabelKey)).ToArray(), SelectedIndex = 0 };
        // The handler below is attached only after option 0 is selected, so this box starts
        // disabled.
        var password = new PasswordBox { MaxLength = 256, IsEnabled = false };
        // Every change of action clears the box, so a typed password is sent only while "set" is
        // chosen.
        passwordAction.SelectionChanged += (_, _) => { password.Clear(); password.IsEnabled = passwordOptions[passwordAction.SelectedIndex].Action == "set"; };
        body.Children.Add(ui.Field("Password", passwordAction)); body.Children.Add(password); body.Children.Add(ui.Label("ProjectPasswordHint"));
        var grants = new ObservableCollection<LocalGrant>(project.Grants.Select(g => new LocalGrant { UserId = g.UserId, UserName = g.UserName, Download = g.Permissions.HasFlag(SharePermission.Download), Upload = g.Permissions.HasFlag(SharePermission.Upload), Delete = g.Permissions.HasFlag(SharePermission.Delete) }));
        var grid = new DataGrid { ItemsSource = grants, Height = 175, SelectionMode = DataGridSelectionMode.Single, CanUserAddRows = false };
        // Only the permission boxes are editable; the user name comes from the account lookup.
        ui.Column(grid, "UserName", "UserName", 3); grid.Columns[0].IsReadOnly = true;
        // PropertyChanged writes a ticked box to its grant at once rather than when the cell loses
        // focus.
        foreach (var permission in new[] { "Download", "Upload", "Delete" }) grid.Columns.Add(new DataGridCheckBoxColumn { Header = ui.T(permission), Binding = new System.Windows.Data.Binding(permission) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged }, Width = new DataGridLength(1, DataGridLengthUnitType.Star), MinWidth = 100 });
        var user = new TextBox { Name = "ProjectGrantUserName", Width = 300, MaxLength = 256 };
        body.Children.Add(ui.Label("IndividualPermissions")); body.Children.Add(grid);
        body.Children.Add(Ui.Flow(ui.Field("UserName", user),
            ui.Button("AddUser", async () =>
            {
                // A listed user is not added twice; a new one starts with Download only.
                var found = await engine.ResolveAccountUserAsync(user.Text);
                // A missing Id becomes empty and a missing name becomes the typed text.
                if (grants.All(g => g.UserId != found.Id)) grants.Add(new LocalGrant { UserId = found.Id ?? "", UserName = found.UserName ?? user.Text, Download = true });
                user.Clear();
            }),
            ui.Button("Remove", () => { if (grid.SelectedItem is LocalGrant g) grants.Remove(g); return Task.CompletedTask; })));
        var exclusions = new TextBox { Text = string.Join(Environment.NewLine, project.ExcludedPaths), AcceptsReturn = true, Height = 110, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Splits on CR and LF, trims, and drops blank lines: "a\r\n\r\n b " gives ["a", "b"].
        static List<string> Lines(string text) => text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        // Picked files and folders inside the roots become excluded project paths.
        void Exclude(string[] paths) => exclusions.Text = string.Join(Environment.NewLine, Lines(exclusions.Text).Concat(ProjectPaths.Exclusions(roots, paths)).Distinct(StringComparer.OrdinalIgnoreCase));
        body.Children.Add(ui.Field("ExcludedPaths", exclusions)); body.Children.Add(ui.Label("ExcludedPathsHelp"));
        body.Children.Add(Ui.Flow(
            ui.Button("ChooseFiles", async () =>
            {
                // Everything under the roots is offered, with what is not excluded now checked.
                var entries = await Task.Run(() => LocalFiles.List(new LocalProject { Roots = roots.ToList() })); var excluded = Lines(exclusions.Text);
                // The dialog starts with every entry that the current exclusion list does not
                // match already checked.
                var selection = new ProjectSelectionWindow(entries, entries.Select(e => e.RelativePath).Where(p => !LocalFiles.Excluded(p, excluded)).ToList()) { Owner = this };
                // Cancelling leaves the exclusion list as it was; confirming replaces it entirely.
                if (selection.ShowDialog() != true) return;
                // A path is kept when it or anything under it was chosen; of the rest only the outermost are written.
                var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Each chosen path and all its parents are kept: "a/b/c" keeps "a/b/c", "a/b" and
                // "a". The walk stops early at a path already kept, since its parents are kept as
                // well.
                foreach (var chosen in selection.SelectedPaths) for (var p = chosen; keep.Add(p) && p.Contains('/'); p = p[..p.LastIndexOf('/')]) { }
                // An entry is written only if its parent is kept or it is top-level. With "a/b/c"
                // chosen, "a/b/d" and "a/e" are written but "a/e/f" is not, because "a/e" covers
                // it.
                exclusions.Text = string.Join(Environment.NewLine, entries.Select(e => e.RelativePath).Where(p => !keep.Contains(p) && (!p.Contains('/') || keep.Contains(p[..p.LastIndexOf('/')]))));
            }),
            ui.Button("ExcludeFiles", () => { var dialog = new OpenFileDialog { Multiselect = true }; if (dialog.ShowDialog(this) == true) Exclude(dialog.FileNames); return Task.CompletedTask; }),
            ui.Button("ExcludeFolder", () => { var dialog = new OpenFolderDialog { Multiselect = true }; if (dialog.ShowDialog(this) == true) Exclude(dialog.FolderNames); return Task.CompletedTask; })));
        body.Children.Add(Ui.Flow(ui.Button("Save", async () =>
        {
            // Open cell edits are committed so a just-clicked box reaches its grant. With SelectedUsers
            // the common permissions are None; Delete adds Download.
            grid.CommitEdit(DataGridEditingUnit.Cell, true); grid.CommitEdit(DataGridEditingUnit.Row, true);
            // Delete always brings Download with it, even if the Download box is clear.
            var permissions = audience.SelectedIndex == (int)ShareAudience.SelectedUsers ? SharePermission.None : (download.IsChecked == true ? SharePermission.Download : SharePermission.None) | (upload.IsChecked == true ? SharePermission.Upload : SharePermission.None) | (delete.IsChecked == true ? SharePermission.Download | SharePermission.Delete : SharePermission.None);
            var settings = new LocalProjectSettings(project.Id, name.Text.Trim(), roots.ToList(), (ShareAudience)audience.SelectedIndex, permissions, passwordOptions[passwordAction.SelectedIndex].Action, password.Password,
                grants.Select(g => new ProjectGrant(g.UserId, "", g.Permissions) { UserName = g.UserName }).ToList(), Lines(exclusions.Text));
            // The window stays open with its inputs when the save fails or is cancelled.
            if (await ProjectProgressWindow.RunAsync(this, ui, (progress, ct) => engine.SaveProjectAsync(settings, progress, ct))) Close();
        }), ui.Button("Cancel", () => { Close(); return Task.CompletedTask; })));
        // Clears the typed password when the window closes, whether or not it was saved.
        Closed += (_, _) => password.Clear();
    }
}
