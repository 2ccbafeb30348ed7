using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Qs.Client;

namespace Bravebex.Desktop;

/// <summary>Where downloads go and how many transfers run at once, with what they wait for now.</summary>
sealed class TransferPreferencesWindow : Window
{
    internal TransferPreferencesWindow(Window owner, ClientEngine engine)
    {
        Owner = owner; var ui = new Ui(() => engine.State.Culture); Style = (Style)Application.Current.FindResource(typeof(Window));
        Title = ui.T("TransferPreferences"); Width = 560; Height = 480; MaxHeight = SystemParameters.WorkArea.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Margin = new(24) }; Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var waiting = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, Margin = new(0, 8, 0, 12) };
        var current = engine.TransferPreferences;
        // Read-only, so the folder changes only through the picker below.
        var folder = SharingUi.Input(current.DownloadDirectory, 1024); folder.IsReadOnly = true;
        // A saved value outside 1 to 8 is shown clamped, so 12 shows as 8, and saving then writes
        // 8.
        var parallel = new ComboBox { ItemsSource = Enumerable.Range(1, 8).ToArray(), SelectedItem = Math.Clamp(current.MaxParallelTransfers, 1, 8), MinHeight = 36 };
        panel.Children.Add(ui.Label("TransferPreferencesHelp")); panel.Children.Add(waiting);
        SharingUi.Field(panel, ui, "DownloadFolder", folder);
        panel.Children.Add(ui.Button("ChooseFolder", () => { var picker = new OpenFolderDialog { InitialDirectory = folder.Text }; if (picker.ShowDialog(this) == true) folder.Text = picker.FolderName; return Task.CompletedTask; }));
        SharingUi.Field(panel, ui, "ParallelTransfers", parallel);
        panel.Children.Add(Ui.Flow(ui.Button("Save", () => { engine.SetTransferPreferences(new(folder.Text, (int)parallel.SelectedItem)); Close(); return Task.CompletedTask; }), ui.Button("Close", () => { Close(); return Task.CompletedTask; })));
        // The waiting reason follows the engine while the window is open; Changed may come from any thread.
        void Show() => waiting.Text = ui.T(engine.TransferWaitingReason ?? "TransfersNotWaiting");
        // BeginInvoke moves Show onto the UI thread without blocking the thread that raised
        // Changed.
        Action changed = () => Dispatcher.BeginInvoke(Show);
        // Unsubscribing on Closed keeps the engine from updating a closed window and from holding
        // on to it.
        engine.Changed += changed; Closed += (_, _) => engine.Changed -= changed; Show();
    }
}
