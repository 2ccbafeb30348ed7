/*
 * Modal dialog for one browser link id. It shows the link as a QR code and as a read-only,
 * wrapping text box, with a Copy button that puts the text on the clipboard and reports it in a
 * status line, and a Close button. The constructor is private, so callers go through Show, which
 * sets the owner and blocks until the dialog closes.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Qs.Client;
using Bravebex.Contracts;

namespace Bravebex.Desktop;

internal sealed class BrowserLinkWindow : Window
{
    BrowserLinkWindow(ClientEngine engine, Guid linkId)
    {
        // WPF does not apply the implicit Window style to subclasses, so it is looked up and set
        // explicitly.
        Style = (Style)Application.Current.FindResource(typeof(Window));
        // The culture is read through a delegate, so labels follow the engine's current culture.
        Ui ui = new(() => engine.State.Culture);
        Title = ui.T("BrowserLinkReady");
        Width = 680;
        // Width stays fixed while height follows the content, both capped to the screen work area.
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        MaxWidth = SystemParameters.WorkArea.Width;
        MaxHeight = SystemParameters.WorkArea.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        StackPanel content = new() { Margin = new Thickness(24) };
        // The QR code and the text box both get their text from the same Link call.
        content.Children.Add(SharingUi.Qr(BrowserDownloadProtocol.Link(linkId)));
        content.Children.Add(ui.Label("BrowserLinksHelp"));
        content.Children.Add(ui.Label("BrowserFullLink"));
        TextBox link = new()
        {
            Name = "BrowserFullLink",
            Text = BrowserDownloadProtocol.Link(linkId),
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap
        };
        content.Children.Add(link);
        TextBlock status = new() { Margin = new Thickness(8), TextWrapping = TextWrapping.Wrap };
        content.Children.Add(Ui.Flow(
            ui.Button("Copy", () =>
            {
                Clipboard.SetText(link.Text);
                status.Text = ui.T("BrowserLinkCopied");
                return Task.CompletedTask;
            }),
            ui.Button("Close", () =>
            {
                Close();
                return Task.CompletedTask;
            })
        ));
        content.Children.Add(status);
        Content = content;
        // Focusing and selecting on Loaded lets the user copy the link with the keyboard at once.
        Loaded += (_, _) =>
        {
            link.Focus();
            link.SelectAll();
        };
    }

    internal static void Show(Window owner, ClientEngine engine, Guid linkId) =>
        new BrowserLinkWindow(engine, linkId) { Owner = owner }.ShowDialog();
}
