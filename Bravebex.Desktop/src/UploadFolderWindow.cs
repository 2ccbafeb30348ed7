using System.Windows;
using System.Windows.Controls;

namespace Bravebex.Desktop;

/// <summary>Picks one of a remote project's folders as the upload destination.</summary>
sealed class UploadFolderWindow : Window
{
    internal string SelectedPath { get; private set; } = "";
    internal UploadFolderWindow(Ui ui, string projectName, IReadOnlyList<string> folders, string current)
    {
        Style = (Style)Application.Current.FindResource(typeof(Window));
        Title = ui.T("ChooseUploadFolder") + " · " + projectName; Width = 560; Height = 560; MinWidth = 420; MinHeight = 360; MaxHeight = SystemParameters.WorkArea.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The folder already typed as the destination starts selected.
        var list = new ListBox { ItemsSource = folders.Order(StringComparer.OrdinalIgnoreCase).ToArray() };
        // A trailing '/' on the current path is ignored in the match. With no match, nothing is
        // selected and Choose does nothing.
        list.SelectedItem = folders.FirstOrDefault(f => f.Equals(current.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
        // Setting DialogResult closes the window. Without a selection, the window stays open.
        Task Choose() { if (list.SelectedItem is string path) { SelectedPath = path; DialogResult = true; } return Task.CompletedTask; }
        list.MouseDoubleClick += (_, _) => Choose();
        Content = Ui.Panel(new StackPanel { Children = { ui.Label("UploadFolderHelp"), Ui.Flow(ui.Button("Choose", Choose), ui.Button("Cancel", () => { DialogResult = false; return Task.CompletedTask; })) } }, list);
    }
}
