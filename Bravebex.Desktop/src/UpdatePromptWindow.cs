/*
 * Asks whether to install a client update and runs a caller-supplied install delegate when the
 * user confirms. Progress from the delegate drives a bar and a percentage in the status text, and
 * one cancellation source is shared between the install call and the Closing handler. Closing
 * during an install cancels the token and keeps the window open; the install then ends with
 * OperationCanceledException, and that handler closes the window. Other failures leave the window
 * open with a message, and the token source is disposed once the window has closed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Qs.Client;

namespace Bravebex.Desktop;

internal sealed class UpdatePromptWindow : Window
{
    internal UpdatePromptWindow(Window owner,
        Ui ui,
        ClientUpdate update,
        Func<ClientUpdate, IProgress<double>, CancellationToken, Task> install)
    {
        Owner = owner;
        Title = ui.T("ClientUpdates");
        Width = 520;
        SizeToContent = SizeToContent.Height;
        MaxWidth = SystemParameters.WorkArea.Width;
        MaxHeight = SystemParameters.WorkArea.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Style = (Style)Application.Current.FindResource(typeof(Window));
        var panel = new StackPanel { Margin = new Thickness(24) };
        Content = new ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        panel.Children.Add(ProfilePanel.Text(string.Format(ui.T("UpdateConfirm"), update.Version), 20, true, "#182838"));
        panel.Children.Add(ui.Label("UpdateInstallHintWindows"));
        var status = new TextBlock { Name = "UpdateStatus", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
        // Maximum is 1 because progress arrives as a fraction, matching the P0 format below: 0.42
        // fills the bar to 42% and displays as 42%.
        var bar = new ProgressBar { Name = "UpdateDownloadProgress", Height = 8, Maximum = 1, Visibility = Visibility.Collapsed };
        panel.Children.Add(bar);
        panel.Children.Add(status);
        var cancellation = new CancellationTokenSource();
        var pending = false;
        var no = ui.Button("No", () =>
        {
            Close();
            return Task.CompletedTask;
        });
        var yes = ui.Button("Yes", async () =>
        {
            pending = true;
            no.IsEnabled = false;
            bar.Visibility = Visibility.Visible;
            status.Text = ui.T("UpdateDownloading");
            try
            {
                // Progress<T> captures the UI synchronization context when it is created here, so
                // the callback can update controls directly.
                await install(update, new Progress<double>(value =>
                {
                    bar.Value = value;
                    status.Text = ui.T("UpdateDownloading") + $" {value:P0}";
                }), cancellation.Token);
                // Cleared before Close so the Closing handler lets this close through.
                pending = false;
                Close();
            }
            catch (OperationCanceledException)
            {
                pending = false;
                // Reached after the Closing handler cancelled the token and refused the first
                // close; pending is now false, so this close succeeds.
                Close();
            }
            catch (Exception exception)
            {
                // Only ClientException maps to a translated code; any other error shows a generic
                // download failure.
                status.Text = ui.T(exception is ClientException ? ClientEngine.Code(exception) : "UpdateDownloadFailed");
            }
            finally
            {
                pending = false;
                no.IsEnabled = true;
            }
        });
        no.IsCancel = true;
        // No is both the default and the cancel button, so Enter and Escape both decline, and
        // installing needs an explicit click on Yes.
        no.IsDefault = true;
        panel.Children.Add(Ui.Flow(yes, no));
        Closing += (_, e) =>
        {
            if (!pending) return;
            cancellation.Cancel();
            e.Cancel = true;
        };
        Closed += (_, _) => cancellation.Dispose();
    }
}
