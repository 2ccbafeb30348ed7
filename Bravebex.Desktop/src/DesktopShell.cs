/*
 * Keeps a tray icon whose tooltip reflects the engine's connection and presence, with restore and
 * exit commands. The status monitor picks a status-line text key, and the network status relays
 * Windows availability changes through Changed. The tooltip changes only when Refresh is called,
 * so owners must call it after connection or presence changes.
 */
using System.Net.NetworkInformation;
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
        // Both menu items start with empty text; the ui.Text calls below supply their translated
        // labels.
        var open = icon.ContextMenuStrip!.Items.Add("", null, (_, _) => window.RestoreFromTray());
        var exit = icon.ContextMenuStrip.Items.Add("", null, async (_, _) => await window.ExitAsync());
        ui.Text("Open", v => open.Text = v); ui.Text("Close", v => exit.Text = v);
        Refresh();
    }
    /// <summary>
    /// When connected, the key is "Presence" joined with the enum value's name, the same keys the
    /// presence selector uses.
    /// </summary>
    internal void Refresh() => icon.Text = "QuickShare · " + ui.T(engine.IsConnected ? "Presence" + engine.Presence : "Offline");
    internal void HideToTray() => window.Hide();
    /// <summary>
    /// Hiding before disposing removes the icon from the notification area.
    /// </summary>
    public void Dispose() { icon.Visible = false; icon.Dispose(); }
}

/// <summary>Why the coordinator is not connected, as a text key for the status line.</summary>
internal sealed class CoordinatorStatusMonitor(ClientEngine engine)
{
    /// <summary>
    /// Precedence: a network reported as unavailable wins. A null NetworkStatus or an available
    /// network falls through to LastError, then to "HealthWaiting" when signed in, otherwise
    /// "Offline".
    /// </summary>
    internal string StatusKey => engine.NetworkStatus?.IsAvailable == false ? "NetworkUnavailable" : engine.LastError ?? (engine.IsSignedIn ? "HealthWaiting" : "Offline");
}

/// <summary>The machine's network as Windows reports it.</summary>
internal sealed class WindowsNetworkStatus : INetworkStatus
{
    /// <summary>
    /// NetworkAvailabilityChanged can be raised on a background thread, so Changed subscribers must
    /// marshal to the UI thread themselves.
    /// </summary>
    public WindowsNetworkStatus() => NetworkChange.NetworkAvailabilityChanged += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
    public bool IsAvailable => NetworkInterface.GetIsNetworkAvailable();
    public event EventHandler? Changed;
}
