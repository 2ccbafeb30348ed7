/*
 * Asks the user what to do with files newly found in shared projects, and shows a tab of tracked
 * projects with subscribe, unsubscribe and close buttons. ReviewNewFilesAsync takes one pending
 * batch from the engine and shows a modal choice dialog. It then passes the chosen relative paths
 * to the engine inside a progress window. BuildSubscriptions creates the columns and buttons.
 * RefreshSubscriptions rebuilds the rows only when a serialized signature changes, then
 * RefreshSubscriptionActions sets which buttons are enabled for the current selection.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Win32;
using Qs.Client;
using Bravebex.Contracts;

namespace Bravebex.Desktop;

public sealed partial class MainWindow : Window
{
    private async Task ReviewNewFilesAsync(bool force = false)
    {
        // The method does nothing while a review is already running, the window is hidden or
        // inactive, the engine is offline or signed out, an account action or project editor is
        // open, or, unless forced, any UI action is pending.
        if (reviewingNewFiles || !IsVisible || !IsActive || !engine.IsConnected ||
            !engine.IsAuthenticated || accountActionPending ||
            (!force && Ui.PendingActions != 0) ||
            projectEditors.Values.Any(e => e.IsVisible)) return;
        // Without force, batches already offered are skipped. With force, the first pending batch
        // is taken even if it was shown before.
        var batch = engine.PendingProjectAdditions().FirstOrDefault(b => force || !shownAdditionBatches.Contains(b.Id));
        if (batch is null)
        {
            // Only a forced review reports that nothing is pending; automatic reviews stay silent.
            if (force) MessageBox.Show(this, ui.T("NoNewFiles"), "QuickShare", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        reviewingNewFiles = true;
        // The batch is marked as shown before the dialog opens, so it is offered automatically
        // once. The catch removes the mark so a failed batch can be offered again.
        shownAdditionBatches.Add(batch.Id);
        try
        {
            // Null means the dialog was closed without a choice, and nothing is sent. An empty
            // array means ignore all, which is still sent to the engine.
            string[]? selected = null;
            var dialog = new Window { Owner = this, Title = ui.T("NewFilesFound"), Width = 620, Height = 340, MaxWidth = SystemParameters.WorkArea.Width, MaxHeight = SystemParameters.WorkArea.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, Style = (Style)Application.Current.FindResource(typeof(Window)) };
            var panel = new StackPanel { Margin = new(24) };
            dialog.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            panel.Children.Add(new TextBlock { Text = batch.ProjectName + " · " + batch.Entries.Count, FontSize = 20, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(ui.Label("NewFilesQuestion"));
            panel.Children.Add(ui.Button("IncludeAllNewFiles", () => { selected = batch.Entries.Select(e => e.RelativePath).ToArray(); dialog.Close(); return Task.CompletedTask; }));
            panel.Children.Add(ui.Button("ChooseNewFiles", () =>
            {
                // The dialog closes only when the selection window returns true. Cancelling that
                // window leaves the choice dialog open.
                var selection = new ProjectSelectionWindow([.. batch.Entries.Select(e => new ShareEntryRequest(e.RelativePath, e.IsDirectory, e.Size))]) { Owner = dialog };
                if (selection.ShowDialog() == true) { selected = selection.SelectedPaths; dialog.Close(); }
                return Task.CompletedTask;
            }));
            panel.Children.Add(ui.Button("IgnoreNewFiles", () => { selected = []; dialog.Close(); return Task.CompletedTask; }));
            dialog.ShowDialog();
            if (selected is not null)
            {
                await ProjectProgressWindow.RunAsync(this, ui, (p, ct) => engine.ResolveProjectAdditionsAsync(batch.Id, selected, p, ct));
            }
        }
        catch (Exception ex) { shownAdditionBatches.Remove(batch.Id); connection.Text = ui.T(ClientEngine.Code(ex)); }
        finally { reviewingNewFiles = false; }
        return;
    }

    private void BuildSubscriptions()
    {
        ui.Column(subscriptions, nameof(SubscriptionRow.ProjectName), "Name", 2);
        ui.Column(subscriptions, nameof(SubscriptionRow.Owner), "Owner", 1);
        ui.Column(subscriptions, nameof(SubscriptionRow.Destination), "Directory", 3);
        ui.Column(subscriptions, nameof(SubscriptionRow.Status), "Status", 3);
        // Each button acts only on a selected SubscriptionRow. With none selected, it returns a
        // completed task and does nothing.
        subscribeProject = ui.Button("SubscribeProject", () => subscriptions.SelectedItem is SubscriptionRow row ? engine.SetProjectSubscriptionAsync(row.Value.Id, true) : Task.CompletedTask);
        unsubscribeProject = ui.Button("UnsubscribeProject", () => subscriptions.SelectedItem is SubscriptionRow row ? engine.SetProjectSubscriptionAsync(row.Value.Id, false) : Task.CompletedTask);
        closeTrackedProject = ui.Button("CloseProject", () => subscriptions.SelectedItem is SubscriptionRow row ? engine.CloseTrackedProjectAsync(row.Value.Id) : Task.CompletedTask);
        var panel = new StackPanel();
        panel.Children.Add(Ui.Flow(subscribeProject, unsubscribeProject, closeTrackedProject));
        panel.Children.Add(ui.Label("SubscriptionsHelp"));
        subscriptions.SelectionChanged += (_, _) => RefreshSubscriptionActions();
        AddTab("Subscriptions", Ui.Panel(panel, subscriptions));
    }

    private void RefreshSubscriptions()
    {
        var snapshot = engine.Snapshot();
        var projects = snapshot.TrackedProjects.Where(p => !p.Closed).ToArray();
        // The culture is part of the signature, so a language switch re-translates the status
        // texts. Identical snapshots leave the grid and its selection untouched.
        var signature = engine.State.Culture + JsonSerializer.Serialize(projects);
        if (signature != trackingSignature)
        {
            trackingSignature = signature;
            // The selected project Id is kept across the ItemsSource swap and restored by matching
            // Id. If that project is gone, nothing is selected.
            var selected = (subscriptions.SelectedItem as SubscriptionRow)?.Value.Id;
            // The status key is chosen in order: the error code, then subscribed, then
            // subscribable, then no directory (notifications only), and otherwise needs all files.
            var rows = projects.Select(p => new SubscriptionRow(p, p.Project.Name, p.Project.OwnerName, p.Directory, ui.T(p.ErrorCode ?? (p.IsSubscribed ? "SubscribedProject" : p.CanSubscribe ? "UnsubscribedProject" : p.Directory.Length == 0 ? "ProjectNotifications" : "SubscriptionNeedsAllFiles")))).ToArray();
            subscriptions.ItemsSource = rows;
            subscriptions.SelectedItem = rows.FirstOrDefault(r => r.Value.Id == selected);
        }
        // This runs even when the rows are unchanged, because sign-in state or the pending-action
        // count may have changed.
        RefreshSubscriptionActions();
    }

    private void RefreshSubscriptionActions()
    {
        var row = (subscriptions.SelectedItem as SubscriptionRow)?.Value;
        // The row! uses below are reached only when canChange is true, and canChange already
        // requires a non-null, open, undeleted row.
        var canChange = engine.IsAuthenticated && Ui.PendingActions == 0 && row is { Closed: false, Deleted: false };
        if (subscribeProject is not null) subscribeProject.IsEnabled = canChange && row!.CanSubscribe && !row.IsSubscribed;
        if (unsubscribeProject is not null) unsubscribeProject.IsEnabled = canChange && row!.IsSubscribed;
        // Closing needs only a selected row, even a deleted or closed one.
        if (closeTrackedProject is not null) closeTrackedProject.IsEnabled = engine.IsAuthenticated && Ui.PendingActions == 0 && row is not null;
    }

    /// <summary>
    /// Returns the other party and the displayed name. If the current user is the owner this is the
    /// requester, otherwise the owner. Returns null for anything that is not an ActivityRow.
    /// </summary>
    private (string Id, string Name)? ActivityUser(object? item) => item is not ActivityRow { Value.OwnerId: var ownerId, Value.RequesterId: var requesterId, User: var name } ? null : (ownerId == engine.State.Token?.UserId ? requesterId : ownerId, name);
    /// <summary>
    /// StatusBrush is green when the share is online and red otherwise.
    /// </summary>
    private sealed record RemoteRow(ShareSummary Value, string Name, string Permissions, string Status, string Password) { public Brush StatusBrush => Brush(Value.IsOnline ? "#098753" : "#C94350"); }
    private sealed record FileRow(ShareEntryRequest Value, string RelativePath, string Type, string Size);
    private sealed class ProjectRow(LocalProject value, string status) : INotifyPropertyChanged
    {
        public LocalProject Value { get; private set; } = value;
        public string Name => Value.Name;
        public int RootCount => Value.Roots.Count;
        public string Status { get; private set; } = status;
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Value and Status are always replaced. PropertyChanged with a null name, which tells WPF
        /// that every property changed, is raised only when a displayed value differs.
        /// </summary>
        public void Update(LocalProject project, string text)
        {
            var changed = Name != project.Name || RootCount != project.Roots.Count || Status != text;
            Value = project; Status = text; if (changed) PropertyChanged?.Invoke(this, new(null));
        }
    }
    private sealed partial record JobRow(TransferJob Value, string ProjectName, string RelativePath, string Operation, string Progress, string Status, string Details) { public string Transport { get; init; } = ""; public double Percent => Value.Size == 0 ? Value.Status == "Succeeded" ? 100 : 0 : Math.Clamp(100.0 * Value.Progress / Value.Size, 0, 100); public bool IsPreparing => Value.Status is "VerifyingFile" or "Connecting"; }
    private sealed partial record SearchRow(FileSearchHit Value, string OwnerName, string ProjectName, string Path, string Size, string Modified, byte[]? Preview, string Origin);
}
