/*
 * Builds a window for a local-network sharing service, with start and stop controls, a read-only
 * receive folder, pairing by code, and a list of trusted peers that have file and clipboard
 * actions. Each action that needs the service goes through StartAsync, which starts the service on
 * demand and attaches the file-accept and clipboard-receive callbacks. A one-second timer calls
 * Refresh, which redraws the status and transfer history on every tick. It rebuilds the peer
 * controls only when the peers' serialized form changes. Closing the window stops the timer,
 * cancels the shared lifetime token and stops the service.
 */
using Microsoft.Win32;
using Qs.Client;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Bravebex.Desktop;

sealed class NearbyWindow : Window {
    internal NearbyWindow(Window owner, ClientEngine engine) {
        Owner = owner; var ui = new Ui(() => engine.State.Culture);
        Title = ui.T("Nearby"); Width = 850; Height = 760; MaxHeight = SystemParameters.WorkArea.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var stack = new StackPanel{ Margin = new(24) }; Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        stack.Children.Add(ui.Label("NearbyHelp")); var status = ui.Label("NearbyStopped"); stack.Children.Add(status);
        var folder = SharingUi.Input(engine.State.Nearby.ReceiveDirectory, 1024); folder.IsReadOnly = true; SharingUi.Field(stack, ui, "NearbyReceiveFolder", folder);
        var peers = new StackPanel(); var history = new TextBlock{ TextWrapping = TextWrapping.Wrap, Margin = new(0,16,0,8) };
        var pairing = SharingUi.Input("", 4096); SharingUi.Field(stack, ui, "NearbyPairCode", pairing);
        // The lifetime token is passed to pairing, sends and accept prompts, so closing the window
        // aborts them. The signature holds the last serialized peer list that Refresh drew.
        var lifetime = new CancellationTokenSource(); var signature = "";
        // ChooseFolder updates the read-only box only after the service has accepted the new
        // directory, so a failed call leaves the old path shown.
        stack.Children.Add(Ui.Flow(ui.Button("NearbyStart", async () => { await StartAsync(); Refresh(); }), ui.Button("NearbyStop", async () => { await engine.StopNearbyAsync(); Refresh(); }), ui.Button("ChooseFolder", async () => { var picker = new OpenFolderDialog(); if (picker.ShowDialog(this) != true) return; var service = await StartAsync(); await service.SetReceiveDirectoryAsync(picker.FolderName); folder.Text = picker.FolderName; }), ui.Button("NearbyPair", async () => { var service = await StartAsync(); await service.PairAsync(pairing.Text.Trim(), lifetime.Token); pairing.Clear(); Refresh(); }), ui.Button("NearbyShowCode", async () => {
            // Showing a code needs at least one local address to put in the invitation, so an
            // empty host list fails before any dialog opens.
            var service = await StartAsync(); var hosts = NearbyAddresses.LocalHosts(); if (hosts.Length == 0) throw new ClientException("NearbyNoNetwork");
            var dialog = new StackPanel {Margin = new(24)}; dialog.Children.Add(ui.Label("NearbyCodeHelp"));
            var address = new ComboBox { ItemsSource = hosts, SelectedIndex = 0 }; SharingUi.Field(dialog, ui, "NearbyNetworkAddress", address);
            var code = SharingUi.Input("", 4096); code.IsReadOnly = true; code.TextWrapping = TextWrapping.Wrap; var qr = new ContentControl();
            // A new invitation and QR image are made for the chosen address, and again each time
            // the selection changes, so the code always matches the combo box.
            void Show() { code.Text = service.CreateInvitation((string)address.SelectedItem!).ToUri(); qr.Content = SharingUi.Qr(code.Text); } address.SelectionChanged += (_, _) => Show(); Show();
            dialog.Children.Add(qr); dialog.Children.Add(code); dialog.Children.Add(ui.Button("Copy", () => { Clipboard.SetText(code.Text); return Task.CompletedTask; })); SharingUi.Dialog(this, ui, "NearbyShowCode", dialog, 720).ShowDialog();
        })));
        stack.Children.Add(ui.Label("NearbyTrustedDevices")); stack.Children.Add(ui.Label("NearbyClipboardHelp")); stack.Children.Add(peers); stack.Children.Add(history);
        // The timer is stopped first so no Refresh runs after close. Cancelling lifetime makes any
        // prompt that is still pending answer false.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) }; timer.Tick += (_, _) => Refresh(); Loaded += (_, _) => { timer.Start(); Refresh(); }; Closed += async (_, _) => { timer.Stop(); lifetime.Cancel(); await engine.StopNearbyAsync(); lifetime.Dispose(); };
        // The callbacks are assigned again on every start, so a restarted service still asks this
        // window before it accepts files. Incoming clipboard text is set through the Dispatcher
        // because the clipboard must be touched on the UI thread.
        async Task<NearbyService> StartAsync() { var service = await engine.StartNearbyAsync(); service.AcceptFile = AcceptAsync; service.ReceiveClipboard = async (text, ct) => { ct.ThrowIfCancellationRequested(); await Dispatcher.InvokeAsync(() => Clipboard.SetText(text)).Task; }; return service; }
        async Task<bool> AcceptAsync(NearbyFileOffer offer, CancellationToken ct) {
            // RunContinuationsAsynchronously keeps the awaiting transfer code from running inline
            // inside a button handler when the result is set.
            var result = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // An offer that arrives after cancellation or window close is rejected without a
            // prompt.
            await Dispatcher.InvokeAsync(() => { if (ct.IsCancellationRequested || lifetime.IsCancellationRequested) { result.TrySetResult(false); return; }
                var panel = new StackPanel{Margin=new(24)}; panel.Children.Add(ui.Label("NearbyAcceptHelp")); panel.Children.Add(new TextBlock{Text=offer.PeerName+"\n"+offer.FileName+" · "+ProfilePanel.Size(offer.Size), TextWrapping=TextWrapping.Wrap});
                var prompt = SharingUi.Dialog(this, ui, "NearbyIncomingFile", panel, 540); prompt.Height=300;
                panel.Children.Add(Ui.Flow(ui.Button("Accept", () => { result.TrySetResult(true); prompt.Close(); return Task.CompletedTask; }), ui.Button("Reject", () => { result.TrySetResult(false); prompt.Close(); return Task.CompletedTask; })));
                // If the transfer is cancelled, the non-modal prompt is closed on the UI thread.
                // Every close path sets false, which does nothing if Accept or Reject already set
                // the result.
                var registration = ct.Register(() => Dispatcher.BeginInvoke(prompt.Close)); prompt.Closed += (_, _) => { registration.Dispose(); result.TrySetResult(false); }; prompt.Show(); });
            return await result.Task;
        }
        void Refresh() {
            var service = engine.Nearby;
            status.Text = ui.T(service is null ? "NearbyStopped" : "NearbyRunning") + (engine.TransferWaitingReason is null ? "" : " · " + ui.T(engine.TransferWaitingReason));
            // Serializing a null peer list gives "null", which differs from the initial empty
            // signature, so the first Refresh always builds the list. The pattern "is not > 0"
            // also covers a stopped service.
            var next = JsonSerializer.Serialize(service?.Settings.Peers); if (next != signature) { signature = next; peers.Children.Clear(); if (service?.Settings.Peers.Count is not > 0) peers.Children.Add(ui.Label("NearbyNoPeers"));
                foreach (var peer in service?.Settings.Peers ?? new List<NearbyPeer>()) { peers.Children.Add(new TextBlock{ Text=$"{peer.Name} · {peer.Host}", FontWeight=FontWeights.SemiBold, Margin=new(0,12,0,6) });
                    // A failed toggle shows the translated error code in the status line instead
                    // of raising it.
                    var clipboard = ui.Check("NearbyClipboardEnabled", peer.ClipboardEnabled); clipboard.Click += async (_, _) => { try { await service.SetClipboardEnabledAsync(peer.Id, clipboard.IsChecked == true); } catch (Exception e) { status.Text = ui.T(ClientEngine.Code(e)); } }; peers.Children.Add(clipboard);
                    // The chosen files are sent one after another. Forget calls Refresh at once,
                    // so the removed peer disappears before the next tick.
                    peers.Children.Add(Ui.Flow(ui.Button("NearbySendFile", async () => { var picker = new OpenFileDialog { Multiselect = true }; if (picker.ShowDialog(this) != true) return; foreach (var file in picker.FileNames) await service.SendFileAsync(peer.Id, file, lifetime.Token); }), ui.Button("NearbySendClipboard", async () => { if (Clipboard.ContainsText()) await service.SendClipboardAsync(peer.Id, Clipboard.GetText(), lifetime.Token); }), ui.Button("NearbyForget", async () => { await service.RemovePeerAsync(peer.Id); Refresh(); }))); } }
            // History shows the ten transfers with the highest Id. An error code replaces the
            // status when present, and the list is blank while the service is stopped.
            history.Text = string.Join(Environment.NewLine, service?.Transfers.OrderByDescending(t => t.Id).Take(10).Select(t => $"{t.PeerName} · {t.FileName} · {ProfilePanel.Size(t.Progress)} / {ProfilePanel.Size(t.Size)} · {ui.T(t.ErrorCode ?? t.Status)}") ?? []);
        }
    }
}
