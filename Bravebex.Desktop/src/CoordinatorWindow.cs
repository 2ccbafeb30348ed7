/*
 * Shows a dialog for changing the coordinator address, with the field pre-filled from the engine's
 * current server URL. The save button passes the text to the engine and closes the window on
 * success; on failure it translates the error and shows it while the window stays open. A shared
 * pending flag is set for the length of the request, and both the close button and the Closing
 * handler check it, so the window cannot close mid-request.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Qs.Client;

namespace Bravebex.Desktop;

internal sealed class CoordinatorWindow : Window
{
    /// <summary>
    /// Set only after ChangeCoordinatorAsync returns without throwing, so a caller can read it
    /// after the window closes to tell a saved change from a dismissal.
    /// </summary>
    internal bool Completed { get; private set; }

    internal CoordinatorWindow(ClientEngine engine)
    {
        Style = (Style)Application.Current.FindResource(typeof(Window));
        var ui = new Ui(() => engine.State.Culture);
        Title = ui.T("ChangeCoordinator");
        Width = 560;
        Height = 350;
        ResizeMode = ResizeMode.NoResize;
        MaxWidth = SystemParameters.WorkArea.Width;
        MaxHeight = SystemParameters.WorkArea.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(ui.Label("CoordinatorAddressHint"));
        panel.Children.Add(ui.Label("CoordinatorUrl"));
        var address = new TextBox { Name = "CoordinatorAddressInput", Text = engine.State.ServerUrl, MaxLength = 512 };
        panel.Children.Add(address);
        var error = new TextBlock
        {
            Name = "CoordinatorError",
            TextWrapping = TextWrapping.Wrap,
            Foreground = ThemeManager.Get("ErrorBrush"),
            Margin = new Thickness(0, 8, 0, 0)
        };
        panel.Children.Add(error);
        var pending = false;
        var save = ui.Button("ChangeCoordinator", async () =>
        {
            pending = true;
            address.IsEnabled = false;
            error.Text = "";
            try
            {
                await engine.ChangeCoordinatorAsync(address.Text);
                Completed = true;
                // Cleared before Close, because the Closing handler would otherwise cancel this
                // close.
                pending = false;
                Close();
            }
            catch (Exception exception)
            {
                // The exception is reduced to a code and translated; the finally block re-enables
                // the field for another try.
                error.Text = ui.T(ClientEngine.Code(exception));
            }
            finally
            {
                pending = false;
                address.IsEnabled = true;
            }
        });
        save.IsDefault = true;
        var close = ui.Button("Close", () =>
        {
            if (!pending) Close();
            return Task.CompletedTask;
        });
        close.IsCancel = true;
        panel.Children.Add(Ui.Flow(save, close));
        Closing += (_, e) =>
        {
            // Blocks every close route, including the title bar, until the request finishes.
            if (pending) e.Cancel = true;
        };
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Loaded += (_, _) =>
        {
            // Selecting the existing URL lets the user type over it directly.
            address.Focus();
            address.SelectAll();
        };
    }
}
