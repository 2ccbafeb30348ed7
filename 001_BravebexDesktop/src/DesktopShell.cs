using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using Qs.Client;
using Forms = System.Windows.Forms;

namespace Bravebex.Desktop;

/// <summary>The tray icon: it shows the connection and restores the window or exits the program.</summary>
internal sealed class DesktopShell : IDisposable
{
    readonly Forms.NotifyIcon icon = new() { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!), ContextMenuStrip = new(), Visible = true };
    readonly ClientEngine engine; readonly Ui ui; readonly MainWindow window;
    internal DesktopShell(MainWindow window, ClientEngine engine, Ui ui)
    {
        this.window = window; this.engine = engine; this.ui = ui;
        icon.DoubleClick += (_, _) => window.RestoreFromTray();
        var open = icon.ContextMenuStrip!.Items.Add("", null, (_, _) => window.RestoreFromTray());
        var exit = icon.ContextMenuStrip.Items.Add("", null, async (_, _) => await window.ExitAsync());
        ui.Text("Open", v => open.Text = v); ui.Text("Close", v => exit.Text = v);
        Refresh();
    }
    internal void Refresh() => icon.Text = "QuickShare · " + ui.T(engine.IsConnected ? "Presence" + engine.Presence : "Offline");
    internal void HideToTray() => window.Hide();
    public void Dispose() { icon.Visible = false; icon.Dispose(); }
}

/// <summary>Why the coordinator is not connected, as a text key for the status line.</summary>
internal sealed class CoordinatorStatusMonitor(ClientEngine engine)
{
    internal string StatusKey => engine.NetworkStatus?.IsAvailable == false ? "NetworkUnavailable" : engine.LastError ?? (engine.IsSignedIn ? "HealthWaiting" : "Offline");
}

/// <summary>The machine's network as Windows reports it.</summary>
internal sealed class WindowsNetworkStatus : INetworkStatus
{
    public WindowsNetworkStatus() => NetworkChange.NetworkAvailabilityChanged += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
    public bool IsAvailable => NetworkInterface.GetIsNetworkAvailable();
    public event EventHandler? Changed;
}

/// <summary>The help and licences window, from the window menu.</summary>
internal static class HelpMenu
{
    internal static void Open() => ClientDocuments.CreateWindow(Application.Current.MainWindow, new Ui(LanguageSelector.Selected)).ShowDialog();
}

/// <summary>The culture that the main window shows, kept in the engine's state.</summary>
internal static class LanguageSelector
{
    internal static ClientEngine? Engine;
    internal static string Selected() => Engine?.State.Culture ?? "ru";
    internal static void Select(string culture) { if (Engine is null) return; Engine.State.Culture = culture; Engine.SaveState(); }
}

/// <summary>
/// The light and dark brushes in the application's resources, where the window style and
/// <see cref="Get"/> find them; the engine's theme choice ("dark", "light" or else the system's) picks one.
/// </summary>
internal static class ThemeManager
{
    static readonly string[] Keys = ["WindowBrush", "TextBrush", "SurfaceBrush", "MutedBrush", "ErrorBrush", "AccentTextBrush"];
    static readonly string[] Light = ["#F4F8F6", "#182838", "#FFFFFF", "#688177", "#A93136", "#087F6F"], Dark = ["#1B2226", "#E6EEF0", "#263036", "#A3B3B8", "#FF8A8F", "#5FD4C0"];
    static string? applied;
    internal static void Initialize(ClientEngine engine)
    {
        LanguageSelector.Engine = engine; Apply(engine.State.Theme);
        engine.Changed += () => Application.Current?.Dispatcher.BeginInvoke(() => Apply(engine.State.Theme));
    }
    internal static void Apply(string preference)
    {
        var dark = preference.Equals("dark", StringComparison.OrdinalIgnoreCase) || !preference.Equals("light", StringComparison.OrdinalIgnoreCase)
            && Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "AppsUseLightTheme", 1) is 0;
        if (applied == preference + dark) return;
        applied = preference + dark;
        for (var i = 0; i < Keys.Length; i++) Application.Current.Resources[Keys[i]] = FromHex((dark ? Dark : Light)[i]);
    }
    internal static Brush Get(string key) => Application.Current.Resources[key] as Brush ?? FromHex(Light[Array.IndexOf(Keys, key)]);
    internal static SolidColorBrush FromHex(string hex) { var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); brush.Freeze(); return brush; }
}
