/*
 * Keeps the main window's controls in step with the client engine's session, connection, presence,
 * activity, project and job state, and handles closing, tray restore, exit, sign-in completion,
 * sign-out, coordinator change, public file search and adding files to a project. Refresh is the
 * central step: account actions set accountActionPending, call Refresh, do their work, then clear
 * the flag and call Refresh again in a finally block, so the panels stay disabled while the action
 * runs. Closing the window only hides it to the tray while a desktop shell exists. ExitAsync
 * unhooks engine events, stops the connection loop and disposes the engine, and only then sets
 * closing so the real close gets through OnClosing.
 */
using Microsoft.Win32;
using Qs.Client;
using Qs.Installer.Core;
using Bravebex.Contracts;
using Qs.Localization;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Bravebex.Desktop;
public sealed partial class MainWindow : Window
{
        /// <summary>
        /// Recomputes visibility, enabled state and content of every control from the engine. It
        /// touches WPF controls, so it has to run on the UI thread.
        /// </summary>
        void Refresh()
        {
            // The progress bar shows while any Ui action, account action, session restore or
            // update check is pending.
            operationProgress.Visibility = Ui.PendingActions>0 || accountActionPending || restoringSession || checkingForUpdates ? Visibility.Visible : Visibility.Collapsed;
            // While a session is being restored the window counts as signed out even if the engine
            // already reports authenticated, so the account panel stays hidden until the restore
            // ends.
            var authenticated = engine.IsAuthenticated && !restoringSession;
            // Runs only on the change from signed in to signed out. Editors, passwords, the
            // manifest and upload state are cleared so the next account does not see them.
            if(wasAuthenticated && !authenticated)
            {
                foreach(var editor in projectEditors.Values.ToArray()) editor.Close();
                password.Clear(); projectPassword.Clear(); manifest = [];
                manifestProject = null; remote.ItemsSource = null; files.ItemsSource = null;
                uploadPath.Clear(); uploadProject = null;
            }
            if(wasAuthenticated != authenticated || !windowSizeInitialized) UpdateSessionWindowSize(authenticated);
            wasAuthenticated = authenticated;
            shell?.Refresh(); chat.RefreshSession(); profilePage.RefreshSession();
            // With a saved session and no sign-in, the restore panel takes the place of the login
            // form.
            var restorable = !authenticated && engine.HasSavedSession;
            loginPanel.Visibility = authenticated || restorable ? Visibility.Collapsed : Visibility.Visible;
            restorePanel.Visibility = restorable ? Visibility.Visible : Visibility.Collapsed; restorePanel.IsEnabled = !accountActionPending;
            // When restoreError is set, it is the localization key shown in place of
            // "RestoringSession".
            restoreStatus.Text = $"{engine.State.UserName} · {ui.T(restoreError ?? "RestoringSession")}";
            accountPanel.Visibility = authenticated ? Visibility.Visible : Visibility.Collapsed;
            loginPanel.IsEnabled=!accountActionPending;
            // The account panel is also locked while any Ui action is pending, not only account
            // actions.
            accountPanel.IsEnabled=!accountActionPending && Ui.PendingActions==0;
            loginButton.IsDefault=!authenticated && !accountActionPending; overview.Visibility = authenticated ? Visibility.Visible:Visibility.Collapsed;
            // updatingPresence brackets the programmatic selection so that code reading the flag
            // can tell it from a user's choice. The selector's item order must match the numeric
            // values of UserPresence.
            updatingPresence = true; presenceSelector.SelectedIndex=(int)engine.Presence; updatingPresence = false;
            // Presence lamp: red when disconnected or Offline, green when Online, amber for any
            // other presence.
            coordinatorLamp.Fill=Brush(engine.IsConnected?"#16A36A":"#D84D56"); presenceLamp.Fill=Brush(!engine.IsConnected||engine.Presence==UserPresence.Offline?"#D84D56":engine.Presence==UserPresence.Online?"#16A36A":"#D29320");
            coordinatorStatus.Text=ui.T(engine.IsConnected?"Connected":coordinatorMonitor.StatusKey); coordinatorStatus.ToolTip=engine.CoordinatorUrl;
            sharingStatus.Text=ui.T(!engine.IsConnected?"Offline":"Presence"+engine.Presence);
            var activity = engine.ActivitySnapshot();
            // The selection is kept by Id because new ActivityRow objects replace the old ones,
            // and it is put back after the grid is refilled.
            var selectedActivity = (activityGrid.SelectedItem as ActivityRow)?.Value.Id;
            var currentUserId = engine.State.Token?.UserId;
            // Only running transfers count toward the arrows, and Header operations are left out.
            // The grid itself still lists every activity entry.
            var activeTransfers = activity.Where(a => a.State==TransferState.Running && a.Operation != TransferOperation.Header).ToArray();
            var incoming = activeTransfers.Count(a => IsIncoming(a, currentUserId)); var outgoing = activeTransfers.Count(a => !IsIncoming(a, currentUserId));
            activitySummary.Text=$"↑ {outgoing}  ·  ↓ {incoming}"; activitySummary.ToolTip=ui.T("ActivityDirections");
            activityGrid.ItemsSource = activity.Select(a => new ActivityRow(a)).ToArray();
            activityGrid.SelectedItem = activityGrid.Items.Cast<ActivityRow>().FirstOrDefault(r => r.Value.Id == selectedActivity);
            activityEmpty.Text = ui.T("NoCurrentActivity");
            activityEmpty.Visibility = activity.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            tabs.IsEnabled=authenticated && !accountActionPending; tabs.Visibility = authenticated ? Visibility.Visible : Visibility.Collapsed;
            // At most the first two tabs depend on the coordinator connection, and they are
            // disabled while it is down.
            for(var i=0;i<Math.Min(2, tabs.Items.Count);i++) ((TabItem)tabs.Items[i]).IsEnabled = engine.IsConnected;

            var snapshot = engine.Snapshot();
            var projectIds = snapshot.Projects.Select(p=>p.Id).ToHashSet();
            // projectRows is reconciled in place rather than replaced: vanished projects are
            // removed, known ones updated and new ones added, so existing row objects survive.
            // ToArray avoids changing the collection while enumerating it.
            foreach(var row in projectRows.Where(row=>!projectIds.Contains(row.Value.Id)).ToArray()) projectRows.Remove(row);
            foreach(var project in snapshot.Projects)
            {
                var row=projectRows.FirstOrDefault(p=>p.Value.Id==project.Id);
                if(row==null) projectRows.Add(new ProjectRow(project,ui.T(project.Published?"Published":"Unpublished")));
                else row.Update(project,ui.T(project.Published?"Published":"Unpublished"));
            }
            var selectedJob = (jobs.SelectedItem as JobRow)?.Value.Id;
            // Jobs are shown in the reverse of the snapshot's order, and the selection is restored
            // by Id.
            var jobRows = snapshot.Jobs.Select(j => new JobRow(j, ui)).Reverse().ToArray();
            jobs.ItemsSource = jobRows;
            jobs.SelectedItem = jobRows.FirstOrDefault(r => r.Value.Id == selectedJob);
            RefreshActions();
            RefreshSubscriptions();
            connection.Text=(engine.IsConnected?engine.CoordinatorName+"  ·  "+ui.T("ConnectedMirrors")+": "+engine.ConnectedMirrors:ui.T(coordinatorMonitor.StatusKey)+" · "+(Uri.TryCreate(server.Text,UriKind.Absolute,out var uri)?uri.Authority:server.Text))+(engine.LastError==null?"":" · "+ui.T(engine.LastError));
        }
        async void OnClosing(object? sender,CancelEventArgs e)
        {
            if(closing) return;
            // Cancel is set before the first await, because WPF reads it as soon as this async
            // void handler returns at that await.
            e.Cancel=true;
            if(shell is not null) shell.HideToTray();
            else await ExitAsync();
        }
        internal void EnableDesktopShell()
        {
            // Creates the shell only once; later calls keep the existing one.
            shell ??= new DesktopShell(this, engine, ui);
        }
        /// <summary>
        /// Tears down the timer, connection, shell, chat and profile page, then sets closing so the
        /// next Close passes OnClosing. Unlike ExitAsync, it neither awaits the connection task nor
        /// disposes the engine.
        /// </summary>
        internal void AllowSystemShutdown()
        {
            connectionTimer.Stop();
            connectionCancellation.Cancel();
            shell?.Dispose(); shell=null; chat.Dispose(); profilePage.Dispose();
            Ui.ActionStateChanged -= OnEngineChanged;
            closing=true;
        }
        internal void ToggleWindowMode() => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        internal void RestoreFromTray()
        {
            Show();
            if(WindowState==WindowState.Minimized) WindowState=WindowState.Normal;
            Activate();
            // A visible project editor is brought forward after the main window so it stays on
            // top.
            if(projectEditor is { IsVisible:true }) projectEditor.Activate();
        }
        internal async Task ExitAsync()
        {
            // exiting stops re-entry during the awaits below; closing is only set in the finally
            // block.
            if(closing || exiting) return;
            exiting=true;
            foreach(var editor in projectEditors.Values.ToArray()) editor.Close();
            // Editors are closed and the window disabled first, so no new input starts while
            // shutdown awaits.
            IsEnabled=false;
            shell?.Dispose(); shell=null; chat.Dispose(); profilePage.Dispose();
            engine.Changed-=OnEngineChanged;
            Ui.ActionStateChanged -= OnEngineChanged;
            engine.ProjectsChanged -= OnProjectsChanged;
            connectionTimer.Stop();connectionCancellation.Cancel();
            // The connection loop is awaited so that it has finished before the engine is
            // disposed.
            if(connectionTask is not null) await connectionTask;
            try { await engine.DisposeAsync(); }
            finally { closing=true; Dispatcher.BeginInvoke(Close); }
        }
        void BuildSearch()
        {
            var user=new TextBox{Width=240};var file=new TextBox{Width=280};
            results=new DataGrid{IsReadOnly=true,SelectionMode=DataGridSelectionMode.Single};
            var emptyResults=ui.Label("UxSearchEmpty");emptyResults.Visibility=Visibility.Collapsed;emptyResults.Foreground=ThemeManager.Get("MutedBrush");
            ChatMenu(results,item=>item is SearchRow row?(row.Value.Project.OwnerId,row.Value.Project.OwnerName):null);
            ui.Column(results,"ProjectName","ProjectName",2);
            UserColumn(results,"OwnerName",item=>item is SearchRow row?(row.Value.Project.OwnerId,row.Value.Project.OwnerName):null);
            ui.Column(results,"RelativePath","Path",4);ui.Column(results,"Size","Size",1);ui.Column(results,"Status","Status",1);SetStatusColor(results.Columns[4]);
            var page=1;var total=0;var generation=0;
            var pageLabel = new TextBlock {Margin=new Thickness(12)};
            List<FileSearchHit>? hits = new();
            // Page count is ceil(max(total,1)/100) with a minimum of 1; for example 250 hits give
            // 3 pages and 0 hits give 1.
            ui.OnRefresh(() => pageLabel.Text=string.Format(ui.T("PageStatus"),page,Math.Max(1,(int)Math.Ceiling(Math.Max(total,1)/100.0))));
            var panel = new StackPanel { Children = { Ui.Flow(Field("SearchUser",user),Field("SearchFile",file),ui.Button("Search",async()=>
                {
                    // With both fields blank the handler throws a ClientException carrying a
                    // localization key.
                    if(string.IsNullOrWhiteSpace(user.Text)&&string.IsNullOrWhiteSpace(file.Text))
                        throw new ClientException("SearchUserOrFileRequired",0);
                    // A new generation is captured before the await, so a result that comes back
                    // after the search was reset or a newer search began is dropped instead of shown.
                    var mine=++generation;
                    var result=await RunUserActionAsync(async ct=>
                    {
                        var found=await engine.SearchPublicFilesAsync(user.Text,file.Text,ct);
                        return FilesOwnedByOthers(found).ToList();
                    });
                    // A null result, or a generation moved on by a reset or newer search, leaves
                    // the grid untouched.
                    if(result==null||mine!=generation) return;
                    hits=result;page=1;Apply(result);
                })),ui.Label("PublicSearchHint"),ui.Label("SearchFieldsHint"),emptyResults,
                Ui.Flow(ui.Button("Previous",async()=>{if(hits is { Count:>0 } && page>1){page--;Apply(hits);}}),pageLabel,ui.Button("Next",async()=>{if(hits is { Count:>0 } && (page*100)<total){page++;Apply(hits);}}),ui.Button("OpenProject",async()=>{if(results.SelectedItem is SearchRow row)await OpenSearchResultAsync();}))
            }};
            // A Changed event while signed out and every ProjectsChanged event reset the search
            // through the dispatcher.
            engine.Changed += () => Dispatcher.BeginInvoke(() => { if (!engine.IsAuthenticated) ResetSearch(); }); engine.ProjectsChanged += () => Dispatcher.BeginInvoke(ResetSearch);
            void Apply(IReadOnlyList<FileSearchHit> found)
            {
                // total covers the full hit list, while the grid shows only the current page of
                // 100; for example page 2 shows hits 100 to 199.
                total=found.Count;
                pageLabel.Text=string.Format(ui.T("PageStatus"),page,Math.Max(1,(int)Math.Ceiling(Math.Max(total,1)/100.0)));
                // The "no results" text appears only when a search term was entered.
                emptyResults.Visibility=found.Count==0&&(!string.IsNullOrWhiteSpace(user.Text)||!string.IsNullOrWhiteSpace(file.Text))?Visibility.Visible:Visibility.Collapsed;
                results.ItemsSource=null;results.ItemsSource=found.Skip((page-1)*100).Take(100).Select(hit=>new SearchRow(hit,ui)).ToArray();
            }
            // A sign-out or a project change drops cached hits, so Previous and Next find no hits
            // and do nothing until the next search. Both events come from other threads.
            void ResetSearch() { generation++; hits=null; page=1; total=0; results.ItemsSource=null; }
            // Enter in either box runs the Search button. Errors such as empty fields are shown in
            // the connection text, because this async void handler cannot pass them on.
            foreach(var input in new[] { user,file }) input.KeyDown+=async(_,e)=>{if(e.Key==Key.Enter){try{await ui.Click("Search");}catch(Exception ex){connection.Text=ui.T(ClientEngine.Code(ex));}}};
            AddTab("Search",Ui.Panel(panel,results));
        }
        /// <summary>
        /// Uses binary units with one decimal below GiB and two from GiB up; for example 1536 gives
        /// "1.5 KiB" and 500 gives "500 B".
        /// </summary>
        static string Bytes(long value) => value>=1<<30?$"{value/1024.0/1024/1024:F2} GiB":value>=1<<20?$"{value/1024.0/1024:F1} MiB":value>=1<<10?$"{value/1024.0:F1} KiB":$"{value} B";
        static SolidColorBrush Brush(string color) => ThemeManager.FromHex(color);
        static Ellipse Lamp() => new() { Width=11, Height=11, Margin=new(0,0,9,0), VerticalAlignment=VerticalAlignment.Center };
        /// <summary>
        /// The caption is used only as the localized tooltip; the visible text is the passed
        /// TextBlock, with the optional lamp docked to its left.
        /// </summary>
        Border StatusCard(string caption, TextBlock value, Ellipse? lamp)
        {
            var content = new DockPanel();
            value.FontSize=12;value.FontWeight=FontWeights.Normal;
            if(lamp is not null) { DockPanel.SetDock(lamp,Dock.Left); content.Children.Add(lamp); }
            content.Children.Add(value);
            var badge = new Border { Padding=new(12,4,12,0), Child=content };
            ui.Text(caption,s=>badge.ToolTip=s);
            return badge;
        }
        /// <summary>
        /// Binds the cell text colour to the row's StatusBrush and keeps the column's existing
        /// style as the base. Columns that are not text columns are left unchanged.
        /// </summary>
        static void SetStatusColor(DataGridColumn column)
        {
            if(column is not DataGridTextColumn text) return;
            var style = new Style(typeof(TextBlock),text.ElementStyle);
            style.Setters.Add(new Setter(TextBlock.ForegroundProperty,new Binding("StatusBrush")));
            style.Setters.Add(new Setter(TextBlock.FontWeightProperty,FontWeights.SemiBold));
            text.ElementStyle=style;
        }
        /// <summary>
        /// Column order here decides where each field appears. The empty-state text from Refresh
        /// replaces the grid when there is no activity.
        /// </summary>
        void BuildActivity()
        {
            ChatMenu(activityGrid, ActivityUser);
            ui.Column(activityGrid,"ActivityDirection","Direction",1.5);
            UserColumn(activityGrid,"User",ActivityUser);
            ui.Column(activityGrid,"FileName","FileName",4);ui.ProgressColumn(activityGrid);ui.Column(activityGrid,"Status","Status",1);
            ui.Column(activityGrid,"TransferRoute","Transport",1.5);
            var empty=Ui.TableOrEmpty(activityGrid,activityEmpty);
            AddTab("CurrentActivity",Ui.Panel(ui.Label("CurrentActivityHint"),empty));
        }
        async Task OpenChatAsync(string? id)
        {
            // Does nothing for an empty id or for the signed-in user's own id.
            if(string.IsNullOrEmpty(id) || id==engine.State.Token?.UserId) return;
            var user = await engine.ChatUserAsync(id);tabs.SelectedIndex=(int)MainTab.Chat;await chat.OpenAsync(user);
        }
        /// <summary>
        /// Each cell shows the bound name. Chat and Block buttons are added only when the row maps
        /// to a known user other than the signed-in one. Each cell creates its own Ui that reads
        /// the engine's current culture.
        /// </summary>
        void UserColumn(DataGrid grid, string property, Func<object,(string id,string name)?> user)
        {
            var column = new UserActionColumn(item =>
            {
                var panel = new StackPanel { Margin = new(8,4,8,4) };
                var name = new TextBlock { TextWrapping=TextWrapping.Wrap, FontWeight=FontWeights.Normal };
                name.SetBinding(TextBlock.TextProperty,new Binding(property));
                panel.Children.Add(name);
                var target=user(item); if(target is not null && !string.IsNullOrEmpty(target.Value.id) && target.Value.id != engine.State.Token?.UserId)
                {
                    var tools = new Ui(() => engine.State.Culture);
                    // After blocking, the profile page is reloaded so the change shows there.
                    var chatButton=tools.Button("StartChat",()=>OpenChatAsync(target.Value.id));var blockButton=tools.Button("BlockUser",async()=>{await engine.BlockUserAsync(target.Value.id);await profilePage.RefreshAsync();});
                    foreach(var button in new[]{chatButton,blockButton}){button.MinHeight=30;button.Padding=new(9,4,9,4);button.FontSize=12;}
                    panel.Children.Add(Ui.Flow(chatButton,blockButton));
                }
                return panel;
            }) { Width = new DataGridLength(2, DataGridLengthUnitType.Star), MinWidth = 210 };
            ui.Text("User", text => column.Header=text);
            grid.Columns.Add(column);
        }
        async Task ChangeCoordinatorAsync()
        {
            accountActionPending=true;Refresh();
            try
            {
                // A cancelled dialog returns early, and the finally block still clears the pending
                // flag.
                var dialog=new CoordinatorWindow(engine){Owner=this};dialog.ShowDialog();if(!dialog.Completed)return;
                // Editors are closed only when the change left the engine signed out. The
                // remaining state is cleared in every completed case, and remoteGeneration is
                // bumped along with it.
                if(!engine.IsAuthenticated) foreach(var editor in projectEditors.Values.ToArray()) editor.Close();
                remoteGeneration++;manifest=[];manifestProject=null;remote.ItemsSource=null;files.ItemsSource=null;projectPassword.Clear();
                uploadPath.Clear();uploadProject=null;password.Clear();server.Text=engine.State.ServerUrl;userName.Text=engine.State.UserName;
                if(engine.IsAuthenticated)await Browse();
            }
            finally{accountActionPending=false;Refresh();}
        }
        async Task CompleteSignInAsync()
        {
            var account = await engine.GetAccountProfileAsync();
            // If a user name is required and the dialog is not completed, the new session is
            // signed out again.
            if(account.RequiresUserName)
            {
                var dialog = new UserNameWindow(engine) { Owner=this };dialog.ShowDialog();
                if(!dialog.Completed) await SignOutAsync(false);
            }
            userName.Text=engine.State.UserName;
        }
        async Task SignOutAsync(bool switching)
        {
            // Sign-out is refused with a message while more than one Ui action is pending.
            if(Ui.PendingActions>1){connection.Text=ui.T("ActionPending");return;}
            accountActionPending=true;Refresh();
            try
            {
                foreach(var editor in projectEditors.Values.ToArray()) editor.Close();
                await engine.LogoutAsync();
                password.Clear();projectPassword.Clear();manifest=[];manifestProject=null;remote.ItemsSource=null;files.ItemsSource=null;uploadPath.Clear();uploadProject=null;userName.Clear();
                tabs.SelectedIndex=(int)MainTab.Projects;
            }
            catch(Exception ex){connection.Text=ui.T(ClientEngine.Code(ex));}
            finally{accountActionPending=false;Refresh();if(switching)userName.Focus();}
        }
        void ChatMenu(DataGrid grid,Func<object,(string id,string name)?> user)
        {
            var menu = new ContextMenu();
            var item = new MenuItem();
            ui.Text("StartChat", value => item.Header = value);
            menu.Items.Add(item);
            grid.ContextMenu = menu;
            // A right-click walks visual parents from the clicked element to its DataGridRow and
            // selects it, because the menu acts on SelectedItem. A non-visual element ends the
            // walk without changing the selection.
            grid.PreviewMouseRightButtonDown += (_, e) =>
            {
                DependencyObject? source = e.OriginalSource as DependencyObject;
                while(source is not null and not DataGridRow) source = source is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(source) : null;
                if(source is DataGridRow row) grid.SelectedItem = row.Item;
            };
            menu.Opened += (_, _) =>
            {
                // The item is enabled only when the selected row maps to a non-empty id that is
                // not the signed-in user's.
                item.IsEnabled = grid.SelectedItem is { } selected && user(selected) is { id.Length:>0 } target && target.id!=engine.State.Token?.UserId;
            };
            item.Click += async (_, _) =>
            {
                try
                {
                    if(grid.SelectedItem is { } selected && user(selected) is { } target) await OpenChatAsync(target.id);
                }
                catch(Exception ex) { connection.Text=ui.T(ClientEngine.Code(ex)); }
            };
        }
        async Task AddProjectPathsAsync(bool folder)
        {
            // Without a selected project the action fails with a ClientException.
            if(local.SelectedItem is not ProjectRow row)throw new ClientException("SelectProjectToAddFiles",0);
            string[] paths;
            if(folder)
            {
                var dialog=new OpenFolderDialog { Multiselect=true };
                // Cancelling either picker returns without changing anything.
                if(dialog.ShowDialog(this)!=true)return;paths=dialog.FolderNames;
            }
            else
            {
                var dialog=new OpenFileDialog { Multiselect=true };
                if(dialog.ShowDialog(this)!=true)return;paths=dialog.FileNames;
            }
            // The progress window runs the engine call with its own progress reporter and
            // cancellation token, and the project list is refreshed once it finishes.
            await ProjectProgressWindow.RunAsync(this,ui,(progress,ct)=>engine.AddProjectPathsAsync(row.Value.Id,paths,progress,ct));
            Refresh();
        }
}
