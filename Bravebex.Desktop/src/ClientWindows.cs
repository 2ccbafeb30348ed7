/*
 * Two modal dialogs that report their outcome through a Completed flag for the caller to read
 * after they close. RegistrationWindow collects a server URL, a user name and a password entered
 * twice, then calls the engine's RegisterAsync. Its inputs are locked while the request runs, and
 * closing the window cancels the request if one is pending. UserNameWindow is borderless and
 * cannot be resized. It refuses to close until ChooseUserNameAsync succeeds, unless the dispatcher
 * is shutting down.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Qs.Client;
using Bravebex.Contracts;

namespace Bravebex.Desktop;

sealed class RegistrationWindow : Window
{
    /// <summary>
    /// Set only after registration succeeds, or after a failure that still left the engine with a
    /// saved session.
    /// </summary>
    internal bool Completed { get; private set; }

    public RegistrationWindow(ClientEngine engine, string serviceUrl, string initialUserName)
    {
        Style = (Style)Application.Current.FindResource(typeof(Window));
        var ui = new Ui(() => engine.State.Culture);
        Title = ui.T("Register"); Width = 560; Height = 610; MinWidth = 460; MinHeight = 520; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Margin = new(24) };
        var server = new TextBox { Name = "RegistrationServerInput", Text = serviceUrl };
        // Prefills the name only when it passes UserNameRules. Otherwise the box starts empty.
        var userName = new TextBox { Name = "RegistrationUserNameInput", Text = UserNameRules.IsValid(initialUserName) ? initialUserName : "", MaxLength = 12 };
        var password = new PasswordBox { Name = "RegistrationPasswordInput", MaxLength = 256 };
        var confirm = new PasswordBox { Name = "RegistrationConfirmInput", MaxLength = 256 };
        panel.Children.Add(ui.Label("CoordinatorUrl")); panel.Children.Add(server);
        panel.Children.Add(ui.Label("UserName")); panel.Children.Add(userName); panel.Children.Add(ui.Label("UserNameRules"));
        panel.Children.Add(ui.Label("Password")); panel.Children.Add(password);
        panel.Children.Add(ui.Label("ConfirmPassword")); panel.Children.Add(confirm); panel.Children.Add(ui.Label("PasswordRules")); panel.Children.Add(ui.Label("RegistrationNoConfirmation"));
        var error = new TextBlock { Name = "RegistrationError", TextWrapping = TextWrapping.Wrap, Foreground = ThemeManager.Get("ErrorBrush"), Margin = new(0, 10, 0, 0) }; panel.Children.Add(error);
        // pending marks an in-flight request, so Closed cancels only when there is something to
        // cancel.
        var pending = false; var cancellation = new CancellationTokenSource();
        var register = ui.Button("Register", async () => {
            // Clears the old error and locks every input until the request finishes.
            pending = true; error.Text = ""; server.IsEnabled = userName.IsEnabled = password.IsEnabled = confirm.IsEnabled = false;
            try { await engine.RegisterAsync(server.Text, userName.Text, password.Password, confirm.Password, cancellation.Token); Completed = true; Close(); }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
            catch when (engine.HasSavedSession) { Completed = true; Close(); }
            catch (Exception exception) { error.Text = ui.T(ClientEngine.Code(exception)); }
            finally { pending = false; server.IsEnabled = userName.IsEnabled = password.IsEnabled = confirm.IsEnabled = true; }
        });
        // Enter triggers Register and Escape triggers Close.
        register.IsDefault = true; var close = ui.Button("Close", () => { Close(); return Task.CompletedTask; }); close.IsCancel = true;
        panel.Children.Add(Ui.Flow(register, close)); Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Wipes both password boxes on close, whether or not registration succeeded.
        Closed += (_, _) => { if (pending) cancellation.Cancel(); password.Clear(); confirm.Clear(); cancellation.Dispose(); };
    }
}

sealed class UserNameWindow : Window
{
    /// <summary>
    /// Also the closing guard: the Closing handler lets the window go only once this is true.
    /// </summary>
    internal bool Completed { get; private set; }

    internal UserNameWindow(ClientEngine engine)
    {
        Style = (Style)Application.Current.FindResource(typeof(Window));
        var ui = new Ui(() => engine.State.Culture);
        // With no title bar and no resize border, the user has only the Save button to leave
        // through.
        Title = ui.T("ChooseUserName"); Width = 540; Height = 420; MinWidth = 450; MinHeight = 380; WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Margin = new(24) };
        panel.Children.Add(new TextBlock { Text = Title, FontSize = 22, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(ui.Label("LegacyUserNameHint"));
        var name = new TextBox { Name = "NewUserNameInput", MaxLength = 12 };
        panel.Children.Add(ui.Field("UserName", name)); panel.Children.Add(ui.Label("UserNameRules"));
        var error = new TextBlock { Foreground = ThemeManager.Get("ErrorBrush"), TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(error);
        // The name is trimmed before sending. A failure leaves the window open and shows the
        // translated error code.
        panel.Children.Add(ui.Button("Save", async () => { try { await engine.ChooseUserNameAsync(name.Text.Trim()); Completed = true; Close(); } catch (Exception exception) { error.Text = ui.T(ClientEngine.Code(exception)); } }));
        // Cancels every close attempt before Completed is set, except during dispatcher shutdown,
        // so application exit is not blocked.
        Closing += (_, e) => { if (!Completed && !Dispatcher.HasShutdownStarted) e.Cancel = true; };
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }
}
