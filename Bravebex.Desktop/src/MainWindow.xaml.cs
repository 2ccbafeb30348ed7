/*
 * Builds the whole main window in code. The constructor first creates every field control, then
 * assembles the header with its drop-down menu, the login, session-restore and account panels,
 * three status cards and the tab pages, and lays them out in a DockPanel. Visible text is supplied
 * through ui.Text callbacks keyed by catalog names, and the language combo box and the language
 * menu both switch culture through ui.SetCulture. Engine and action-state events are subscribed
 * only after all tabs exist and ui.Refresh has run. Once the window has loaded, it starts the
 * connection timer, restores the session and then checks for updates, in that order. AddTab wraps
 * each page in an icon header and, for four pages, a title and hint.
 */
using Qs.Client;
using Bravebex.Contracts;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Bravebex.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// smokeTest is forwarded to both InitializeUpdates and the automatic update check on Loaded,
    /// so update behaviour in a smoke run is decided there.
    /// </summary>
    public MainWindow(ClientEngine engine, bool smokeTest = false)
    {
        this.engine = engine;
        server = new() { MinWidth = 260 }; userName = new(); password = new(); projectPassword = new() { Width = 200 }; uploadPath = new(); connection = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 0) };
        operationProgress = new() { IsIndeterminate = true, Height = 4, Visibility = Visibility.Collapsed }; tabs = new(); overview = new() { Margin = new(0, 8, 0, 0) };
        projectRows = []; local = Table(DataGridSelectionMode.Extended); remote = Table(); files = Table(); jobs = Table(); activityGrid = Table(); subscriptions = Table();
        loginPanel = new(); restorePanel = new(); restoreStatus = new() { TextWrapping = TextWrapping.Wrap }; accountPanel = new(); presenceSelector = new() { Name = "PresenceSelector", Width = 180 };
        coordinatorLamp = Lamp(); presenceLamp = Lamp(); coordinatorStatus = new(); sharingStatus = new(); activitySummary = new(); activityEmpty = new();
        coordinatorMonitor = new(engine); connectionTimer = new() { Interval = TimeSpan.FromSeconds(15) }; connectionCancellation = new();
        // NetworkStatus can be null, in which case no handler is attached. Change notifications
        // are posted through the Dispatcher before NetworkChanged runs, so the handler touches
        // controls on the UI thread.
        if (engine.NetworkStatus is { } network) network.Changed += (sender, e) => Dispatcher.BeginInvoke(() => NetworkChanged(sender, e));
        ui = new(() => LanguageSelector.Selected());
        // The engine calls back into this window whenever a file name conflicts, and
        // ResolveConflictAsync supplies the answer.
        engine.ResolveFileNameConflict = ResolveConflictAsync;
        ThemeManager.Initialize(engine);
        Style = (Style)Application.Current.FindResource(typeof(Window)); Title = "QuickShare";
        SetResourceReference(BackgroundProperty, "WindowBrush"); SetResourceReference(ForegroundProperty, "TextBrush");
        // Each size is capped by the work area. For a 1280×720 work area this gives Width 1280,
        // Height 720, MinWidth 1000 and MinHeight 680.
        Width = Math.Min(1360, SystemParameters.WorkArea.Width);
        Height = Math.Min(900, SystemParameters.WorkArea.Height);
        MinWidth = Math.Min(1000, SystemParameters.WorkArea.Width);
        MinHeight = Math.Min(680, SystemParameters.WorkArea.Height);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Icon = new BitmapImage(new Uri("pack://application:,,,/QuickShare;component/Assets/QuickShare.png"));
        server.Text = engine.State.ServerUrl; userName.Text = engine.State.UserName;
        var root = new DockPanel { Margin = new(16) };
        var top = new StackPanel();
        var heading = new TextBlock
        {
            Text = "QuickShare",
            FontSize = 30,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brush("#087F6F"),
            Margin = new(0, 0, 16, 8)
        };
        var mark = new Image
        {
            Source = new BitmapImage(new Uri("pack://application:,,,/QuickShare;component/Assets/QuickShare.png")),
            Width = 38,
            Height = 38,
            Margin = new(0, 0, 10, 8)
        };
        // The order of ItemsSource must match TextCatalog.Cultures, because the selected index is
        // used directly as an index into Cultures both here and in the language menu.
        languages = new ComboBox
        {
            Name = "LanguageSelector",
            Width = 160,
            Margin = new(12, 0, 0, 8),
            ItemsSource = new[] { "Русский", "English", "Deutsch", "Français", "Español" },
            SelectedIndex = Array.IndexOf(Bravebex.Core.TextCatalog.Cultures, engine.State.Culture)
        };
        languages.SelectionChanged += (_, _) =>
        {
            // The guard skips the -1 index that appears when the selection is cleared, which would
            // otherwise throw on the Cultures lookup.
            if (languages.SelectedIndex >= 0)
                ui.SetCulture(Bravebex.Core.TextCatalog.Cultures[languages.SelectedIndex]);
        };
        var windowHeader = new Grid { Margin = new(0, 0, 0, 12) };
        windowHeader.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        windowHeader.ColumnDefinitions.Add(new());
        windowHeader.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        // These margins replace the ones set at creation, because the mark and heading now sit in
        // grid columns rather than a flowing layout.
        mark.Margin = new(0, 0, 10, 0);
        heading.Margin = new(0);
        heading.VerticalAlignment = VerticalAlignment.Center;
        windowHeader.Children.Add(mark);
        Grid.SetColumn(heading, 1);
        windowHeader.Children.Add(heading);
        var windowMenu = new ContextMenu();
        var help = new MenuItem { Name = "HelpMenuItem" };
        ui.Text("HelpAndLicenses", v => help.Header = v);
        help.Click += (_, _) => { HelpMenu.Open(); };
        windowMenu.Items.Add(help);
        var languageMenu = new MenuItem();
        ui.Text("Language", v => languageMenu.Header = v);
        for (var index = 0; index < languages.Items.Count; index++)
        {
            // The C# for-loop variable is shared by all iterations, so each click handler needs
            // its own copy; without it, every item would use the final index.
            var itemIndex = index;
            var item = new MenuItem { Header = languages.Items[index] };
            item.Click += (_, _) => ui.SetCulture(Bravebex.Core.TextCatalog.Cultures[itemIndex]);
            languageMenu.Items.Add(item);
        }
        windowMenu.Items.Add(languageMenu);
        var themes = new MenuItem { Name = "ThemeMenuItem" };
        ui.Text("Theme", v => themes.Header = v);
        foreach (var preference in new[] { "System", "Light", "Dark" })
        {
            var item = new MenuItem { IsCheckable = true };
            ui.Text("Theme" + preference, v => item.Header = v);
            item.Click += (_, _) => engine.SetTheme(preference);
            // Each item adds its own SubmenuOpened handler, so the check marks are recomputed from
            // engine.State.Theme every time the submenu opens.
            themes.SubmenuOpened += (_, _) => item.IsChecked = engine.State.Theme == preference;
            themes.Items.Add(item);
        }
        windowMenu.Items.Add(themes);
        MenuItem openGuide = new() { Name = "UserGuideMenuItem" };
        ui.Text("UserGuide", value => openGuide.Header = value);
        openGuide.Click += GuideOpen;
        windowMenu.Items.Add(openGuide);
        MenuItem nearby = new();
        ui.Text("Nearby", v => nearby.Header = v);
        nearby.Click += NearbyOpen;
        windowMenu.Items.Add(nearby);
        MenuItem preferencesItem = new();
        ui.Text("TransferPreferences", v => preferencesItem.Header = v);
        preferencesItem.Click += (_, _) => new TransferPreferencesWindow(this, engine).Show();
        // InitializeUpdates receives the top panel and the menu, and it runs before updateButton
        // is placed in the header actions below.
        windowMenu.Items.Add(preferencesItem); InitializeUpdates(top, windowMenu, smokeTest);
        var coordinatorMenu = new MenuItem { Name = "CoordinatorMenuItem" };
        ui.Text("ChangeCoordinator", v => coordinatorMenu.Header = v);
        coordinatorMenu.Click += ChangeCoordinator;
        windowMenu.Items.Add(coordinatorMenu);
        // Enabled states are recomputed on each opening because sign-in can change while the menu
        // is closed.
        windowMenu.Opened += (_, _) => coordinatorMenu.IsEnabled = engine.IsSignedIn;
        windowMenu.Items.Add(new Separator());
        var switchUser = new MenuItem { Name = "SwitchUserMenuItem" };
        ui.Text("SwitchUser", v => switchUser.Header = v);
        switchUser.Click += async (_, _) => await SwitchUserAsync();
        windowMenu.Items.Add(switchUser);
        var signOut = new MenuItem { Name = "LogoutMenuItem" };
        ui.Text("Logout", v => signOut.Header = v);
        signOut.Click += async (_, _) => await SignOutAsync();
        windowMenu.Items.Add(signOut);
        windowMenu.Opened += (_, _) =>
        {
            switchUser.IsEnabled = signOut.IsEnabled = engine.IsSignedIn;
        };
        windowMenu.Items.Add(new Separator());
        var mode = new MenuItem { Name = "WindowModeMenuItem" };
        // The item maximizes or restores the window; its header names the mode it goes to.
        mode.Click += ToggleWindowModeClick;
        windowMenu.Opened += (_, _) => mode.Header = ui.T(WindowState == WindowState.Maximized ? "WindowedMode" : "MaximizedMode");
        windowMenu.Items.Add(mode);
        var hide = new MenuItem();
        ui.Text("HideToTray", v => hide.Header = v);
        hide.Click += (_, _) => Hide();
        windowMenu.Items.Add(hide);
        var exit = new MenuItem();
        ui.Text("Close", v => exit.Header = v);
        // Save state, then the tray's orderly exit, which also removes the tray icon.
        exit.Click += async (_, _) => { engine.SaveState(); await ExitAsync(); };
        windowMenu.Items.Add(exit);
        var windowButton = new Button();
        ui.Text("Menu", v => windowButton.Content = v);
        windowButton.Click += (_, _) =>
        {
            // Opening the ContextMenu from Click lets a left click show it, anchored under the
            // button.
            windowMenu.PlacementTarget = windowButton;
            windowMenu.IsOpen = true;
            windowMenu.CacheMode = null;
        };
        windowButton.Name = "WindowMenuButton";
        windowButton.ContextMenu = windowMenu;
        windowMenu.PlacementTarget = windowButton;
        windowButton.Margin = new(0);
        windowButton.VerticalAlignment = VerticalAlignment.Center;
        // Column 2 is the auto-width right column, so the update and menu buttons are pushed to
        // the far edge while the heading fills the star column.
        var actions = Ui.Flow(updateButton, windowButton);
        Grid.SetColumn(actions, 2);
        windowHeader.Children.Add(actions);
        top.Children.Add(windowHeader);
        top.Children.Add(operationProgress);
        var serverField = Field("CoordinatorUrl", server);
        server.Name = "CoordinatorUrlInput";
        userName.Name = "UserNameInput";
        password.Name = "PasswordInput";
        // The password is cleared only after LoginAsync completes without throwing; an exception
        // skips the Clear call.
        loginButton = ui.Button("Login", async () => {
            await LoginAsync();
            password.Clear();
        });
        // Logout is synchronous, so it returns a completed task to fit the async delegate that
        // ui.Button takes.
        var logoutButton = ui.Button("Logout", () => { engine.Logout(); return Task.CompletedTask; });
        var registerButton = ui.Button("Register", async () =>
        {
            await RegisterAsync();
            password.Clear();
        });
        loginPanel.Children.Add(Ui.Flow(serverField, Field("UserName", userName), Field("Password", password), loginButton, registerButton));
        loginPanel.Children.Add(ui.Label("ClientAccountHint"));
        loginPanel.Children.Add(ui.Button("Nearby", OpenNearbyAsync));
        languages.Margin = new(0, 4, 8, 4);
        accountPanel.Children.Add(Ui.Flow(Field("UserPresence", presenceSelector), Field("Language", languages),
            ui.Button("ChangeCoordinator", ChangeCoordinatorAsync),
            ui.Button("SwitchUser", async () => await SwitchUserAsync()), logoutButton));
        // The profile is reloaded before the general refresh on each ui refresh.
        ui.OnRefresh(() => { LoadProfile(); Refresh(); });
        presenceSelector.SelectionChanged += PresenceChanged;
        // Three equal star columns hold the coordinator, sharing and activity cards; the
        // coordinator card stays in the default column 0.
        for (int i = 0; i < 3; i++) overview.ColumnDefinitions.Add(new());
        overview.Children.Add(StatusCard("CoordinatorConnection", coordinatorStatus,
            coordinatorLamp));
        var sharing = StatusCard("SharingStatus", sharingStatus, presenceLamp);
        Grid.SetColumn(sharing, 1);
        overview.Children.Add(sharing);
        // The activity card passes null because it has no status lamp.
        var activityCard = StatusCard("CurrentActivity", activitySummary, null);
        Grid.SetColumn(activityCard, 2);
        overview.Children.Add(activityCard);
        top.Children.Add(loginPanel);
        restorePanel.Children.Add(ui.Label("RestoringSession"));
        restorePanel.Children.Add(ui.Label("SessionRestoreHint"));
        restorePanel.Children.Add(restoreStatus);
        var restoreSwitchUser = ui.Button("SwitchUser", async () => await SwitchUserAsync());
        restoreSwitchUser.Name = "RestoreSwitchUserButton";
        var restoreChangeCoordinator = ui.Button("ChangeCoordinator", ChangeCoordinatorAsync);
        restoreChangeCoordinator.Name = "RestoreCoordinatorButton";
        // The restore panel offers reconnecting, changing the coordinator or switching user while
        // a session is being restored.
        restorePanel.Children.Add(Ui.Flow(
            ui.Button("AndroidReconnect", async () => await RestoreConnectionAsync()),
            restoreChangeCoordinator, restoreSwitchUser));
        top.Children.Add(restorePanel);
        // Docking order matters: top comes first, the connection text sits at the bottom, the
        // overview docks just above it, and tabs, added last without a dock, fill the remaining
        // space.
        DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);
        DockPanel.SetDock(connection, Dock.Bottom); root.Children.Add(connection);
        DockPanel.SetDock(overview, Dock.Bottom); root.Children.Add(overview);
        root.Children.Add(tabs); Content = root;
        // Tabs appear in the order these builders and AddTab calls run.
        BuildLocal(); BuildRemote(); BuildJobs(); BuildSearch(); BuildActivity();
        chat = new(engine, ui);
        AddTab("Chat", chat);
        profilePage = new(engine, ui, accountPanel);
        AddTab("Profile", profilePage);
        BuildSubscriptions();
        AddTab("BrowserLinks", new BrowserLinksPanel(engine, ui));
        ui.Refresh();
        // OnEngineChanged handles both engine changes and the static Ui.ActionStateChanged event.
        // Subscribing after ui.Refresh means the handlers only ever see a fully built window.
        engine.Changed += OnEngineChanged;
        Ui.ActionStateChanged += OnEngineChanged;
        engine.ProjectsChanged += OnProjectsChanged;
        Closing += OnClosing;
        // The three steps run one after another, so the update check waits until the connection
        // restore finishes.
        Loaded += async (_, _) => { connectionTimer.Start(); await RestoreConnectionAsync(); await AutomaticUpdateCheckAsync(smokeTest); };
        Refresh();
    }

    private StackPanel Field(string key, FrameworkElement field) => ui.Field(key, field);
    private void AddTab(string key, UIElement body)
    {
        // Keys without an entry fall back to the default glyph. Icons are characters of the Segoe
        // MDL2 Assets font set below.
        var icon = key switch
        {
            "MyProjects" => "\uE8B7",
            "BrowseProjects" => "\uE774",
            "Search" => "\uE721",
            "Transfers" => "\uE896",
            "Chat" => "\uE8F2",
            "Profile" => "\uE77B",
            "BrowserLinks" => "\uE71B",
            "Subscriptions" => "\uE895",
            _ => "\uE9D9"
        };
        var label = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        var header = new DockPanel();
        header.Children.Add(new TextBlock
        {
            Text = icon, FontFamily = new("Segoe MDL2 Assets"), FontSize = 18,
            Margin = new(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center
        });
        header.Children.Add(label); var content = new DockPanel();
        // Only these four pages get a title-and-hint header; for any other key the body is placed
        // straight into the content panel.
        var pageHint = key switch
        {
            "MyProjects" => "UxProjectsHint",
            "BrowseProjects" => "UxBrowseHint",
            "Search" => "UxSearchHint",
            "Transfers" => "UxTransfersHint",
            _ => null
        };
        if (pageHint is not null)
        {
            var pageHeader = new StackPanel { Margin = new(16, 12, 16, 4) };
            var title = new TextBlock
            {
                FontSize = 26,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            // The page title uses the same catalog key as the tab label.
            ui.Text(key, value => title.Text = value);
            pageHeader.Children.Add(title);
            var description = ui.Label(pageHint);
            description.Foreground = ThemeManager.Get("MutedBrush");
            pageHeader.Children.Add(description);
            DockPanel.SetDock(pageHeader, Dock.Top);
            content.Children.Add(pageHeader);
        }
        // The body is added last so that it fills the space left under the docked page header.
        content.Children.Add(body);
        var tab = new TabItem { Content = content, Header = header, Padding = new(12, 10, 12, 10) };
        // The accessible name is set from the same text as the label, so the tab reads as its
        // localized title rather than as its composite icon-and-label header.
        ui.Text(key, value => { label.Text = value; AutomationProperties.SetName(tab, value); }); tabs.Items.Add(tab);
    }
}
