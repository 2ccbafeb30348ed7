/*
 * Account, menu and startup handling for the main window. Login, registration and presence changes
 * set the shared accountActionPending flag and call Refresh before and after their await, and the
 * window menu reads that flag to grey out account items while an action runs. Changing the
 * language stores the culture, re-translates every element registered with ui.Add and browses
 * again if connected. On load, a smoke-test run writes release data, checks embedded documents,
 * saves a screenshot per culture into App.SmokeDirectory and closes. A normal run starts a timer
 * that keeps checking the connection or refreshing the listing.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Qs.Client;
using Bravebex.Core;
namespace Bravebex.Desktop;
public sealed partial class MainWindow:Window
{
    private async void LanguageChanged(object sender,SelectionChangedEventArgs e)
    {
        // A SelectedIndex of -1 means nothing is selected. Any other index is used directly into
        // TextCatalog.Cultures, so the selector's items must keep that order.
        if(languages.SelectedIndex >= 0)
        {
            // Awaited first so the refreshes and the browse below run only after the new culture
            // is set.
            await engine.SetCultureAsync(TextCatalog.Cultures[languages.SelectedIndex]);
            ui.Refresh();
            Refresh();
            RenderFiles();
            // Errors from browsing are shown as a translated code in the connection text, because
            // an exception escaping an async void handler would be raised on the dispatcher.
            if(engine.IsConnected)
                try
                {
                    await Browse();
                }
                catch(Exception ex)
                {
                    connection.Text=ui.T(ClientEngine.Code(ex));
                }
        }
    }

    private void BuildWindowMenu()
    {
        windowMenu=new ContextMenu();
        // Enablement is worked out each time the menu opens. Coordinator management needs no
        // pending account action and Ui.PendingActions at zero, and switching user or signing out
        // also needs an authenticated engine.
        windowMenu.Opened+=(_,_)=>{coordinatorMenu.IsEnabled=!accountActionPending&&Ui.PendingActions==0;switchUser.IsEnabled=signOut.IsEnabled=engine.IsAuthenticated&&!accountActionPending&&Ui.PendingActions==0;};
        nearbyMenu=new MenuItem();nearbyMenu.Click+=NearbyOpen;windowMenu.Items.Add(nearbyMenu);
        transferPreferences=new MenuItem();transferPreferences.Click+=PreferencesOpen;windowMenu.Items.Add(transferPreferences);windowMenu.Items.Add(new Separator());
        coordinatorMenu=new MenuItem();coordinatorMenu.Click+=ChangeCoordinator;windowMenu.Items.Add(coordinatorMenu);windowMenu.Items.Add(new Separator());
        help=new MenuItem();languageMenu=new MenuItem();themes=new MenuItem();guide=new MenuItem();
        switchUser=new MenuItem();switchUser.Click+=ReloginClick;windowMenu.Items.Add(switchUser);signOut=new MenuItem();signOut.Click+=SignOutClick;windowMenu.Items.Add(signOut);
        mode=new MenuItem();mode.Click+=(_,_)=>ToggleWindowMode();windowMenu.Items.Add(mode);
        hide=new MenuItem();hide.Click+=(_,_)=>WindowState=System.Windows.WindowState.Minimized;windowMenu.Items.Add(hide);
        exit=new MenuItem();exit.Click+=(_,_)=>Close();windowMenu.Items.Add(exit);
        windowMenu.Items.Add(new Separator());windowMenu.Items.Add(help);windowMenu.Items.Add(languageMenu);windowMenu.Items.Add(guide);
        // The index is copied into a local so each item's click handler keeps its own culture
        // position.
        foreach(var c in TextCatalog.Cultures){var m=new MenuItem{Header=TextCatalog.Translate("Language",c)};var index=Array.IndexOf(TextCatalog.Cultures,c);m.Click+=(_,_)=>languages.SelectedIndex=index;languageMenu.Items.Add(m);}
        // The check mark is reset from engine.State.Theme on every submenu opening. A click first
        // stores the preference through the engine and then applies it to the UI.
        foreach(var(preference,key) in new[]{("automatic","Automatic"),("dark","Dark"),("light","Light")}){var item=new MenuItem();ui.Add(item,key);themes.SubmenuOpened+=(_,_)=>item.IsChecked=engine.State.Theme==preference;item.Click+=async(_,_)=>{await engine.SetThemeAsync(preference);ThemeManager.Apply(preference);};themes.Items.Add(item);}
        windowButton=new Button{Width=24,Height=22,Padding=new Thickness(0),FontSize=13,FontWeight=FontWeights.ExtraBold,SnapsToDevicePixels=true,UseLayoutRounding=true};windowButton.Click+=(_,_)=>OpenWindowMenu();
        // Elements registered here are re-translated by ui.Refresh. The mode item uses a function
        // so its text follows the current WindowState.
        ui.Add(windowButton,"WindowMenu","Content");ui.Add(nearbyMenu,"EnableNearbyMenu");ui.Add(transferPreferences,"TransferPreferencesMenu");ui.Add(coordinatorMenu,"ManageCoordinatorMenu");ui.Add(switchUser,"SwitchAccountMenu");ui.Add(signOut,"SignOutMenu");ui.Add(help,"Help");ui.Add(languageMenu,"Language");ui.Add(themes,"Theme");ui.Add(guide,"Guide");ui.Add(mode,()=>ui.T(WindowState==System.Windows.WindowState.Maximized?"WindowedMode":"MaximizedMode"));ui.Add(hide,"HideInTray");ui.Add(exit,"Exit");
    }
    /// <summary>
    /// The mode header is recomputed here because the window may have been maximized or restored
    /// since the last refresh.
    /// </summary>
    private void OpenWindowMenu(){mode.Header=ui.T(WindowState==System.Windows.WindowState.Maximized?"WindowedMode":"MaximizedMode");windowMenu.IsOpen=true;}
    private async Task LoginAsync()
    {
        accountActionPending=true;
        Refresh();
        // Exceptions from login propagate to the caller after the finally block clears the pending
        // flag. The password is cleared right after a successful login.
        try{await engine.LoginAsync(server.Text,userName.Text,password.Password);password.Clear();await CompleteSignInAsync();Refresh();if(engine.IsAuthenticated)await Browse();
        }finally{if(engine.HasSavedSession)password.Clear();
        accountActionPending=false;Refresh();}
    }
    private async Task RegisterAsync()
    {
        accountActionPending=true;
        Refresh();
        // ShowDialog blocks until the registration window closes. Fields are then copied back from
        // engine.State only if it reports Completed.
        try{var registration=new RegistrationWindow(engine,server.Text,userName.Text){Owner=this};registration.ShowDialog();if(registration.Completed)
        {
            server.Text=engine.State.ServerUrl;userName.Text=engine.State.UserName;password.Clear();Refresh();if(engine.IsAuthenticated)await Browse();}
        }
        finally{accountActionPending=false;Refresh();}
    }
    private async void PresenceChanged(object sender,SelectionChangedEventArgs e)
    {
        // Returns early while updatingPresence is set, when not authenticated, or when the
        // selection is not a PresenceChoice.
        if(updatingPresence||!engine.IsAuthenticated||presenceSelector.SelectedItem is not PresenceChoice choice)return;
        // Disabling the selector keeps a second change from starting before this one finishes.
        presenceSelector.IsEnabled=false;accountActionPending=true;Refresh();
        try
        {
            await engine.SetPresenceAsync(choice.Value);
        }
        catch(Exception ex)
        {
            connection.Text=ui.T(ClientEngine.Code(ex));
        }
        finally
        {
            presenceSelector.IsEnabled=true;accountActionPending=false;Refresh();
        }
    }
    private async void OnLoaded(object sender,RoutedEventArgs e)
    {
        // Update checks start only outside a smoke test and when updates exists.
        if(!smokeTest&&updates!=null)StartUpdateChecks();
        if(smokeTest)
        {
            Directory.CreateDirectory(App.SmokeDirectory);
            var guideWebsite=AssemblyMetadata("QuickShareWebsiteUrl");
            await File.WriteAllLinesAsync(Path.Combine(App.SmokeDirectory,"guide-links.txt"),TextCatalog.Cultures.Select(c=>Bravebex.Core.UserGuideLink.Create(guideWebsite,c,"windows").AbsoluteUri));
            var release=typeof(MainWindow).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().ToDictionary(a=>a.Key,a=>a.Value);
            // Both the dictionary indexer and long.Parse throw if a metadata entry is missing or
            // the revision is not numeric, which ends the smoke run with an error.
            await File.WriteAllTextAsync(Path.Combine(App.SmokeDirectory,"release-info.json"),JsonSerializer.Serialize(new{version=release["QuickShareClientVersion"],revision=long.Parse(release["QuickShareReleaseRevision"]),website=release["QuickShareWebsiteUrl"],service=release["QuickShareServiceUrl"]}));
            // Checks QuickStart, Notices and every license, and throws on the first one that is
            // empty or whitespace.
            foreach(var name in new[]{"QuickStart","Notices"}.Concat(ClientDocuments.Licenses.Select(n=>"Licenses."+n)))if(string.IsNullOrWhiteSpace(ClientDocuments.Read(name)))throw new InvalidOperationException("Empty embedded document: "+name);

            foreach(var culture in TextCatalog.Cultures)
            {
                // Yielding at Render priority lets layout and rendering finish in the new culture
                // before the window is captured.
                engine.State.Culture=culture;ui.Refresh();await Dispatcher.Yield(DispatcherPriority.Render);UpdateLayout();
                var accountBitmap=Ui.Capture(this);var accountEncoder=new PngBitmapEncoder();accountEncoder.Frames.Add(BitmapFrame.Create(accountBitmap));
                using(var file=File.Create(Path.Combine(App.SmokeDirectory,culture+".png")))accountEncoder.Save(file);
            }
            // The embedded document count is the number of licenses plus two, for QuickStart and
            // Notices.
            await File.WriteAllTextAsync(Path.Combine(App.SmokeDirectory,"result.txt"),$"WPF startup and 5 languages OK\nRuntime: {RuntimeInformation.FrameworkDescription}\nArchitecture: {RuntimeInformation.ProcessArchitecture}\nEmbedded documents: {ClientDocuments.Licenses.Length+2}\nTabs: {tabs.Items.Count}\nColumn widths: {string.Join(", ",local.Columns.Select(c=>c.ActualWidth))}\n");
            // Opens the project editor with a sample project named Documents, captures it after a
            // render pass, and closes it once the PNG is saved.
            var projectWindow=new ProjectWindow(ui,engine,new LocalProject{Name="Documents"}){Owner=this};projectWindow.Show();await Dispatcher.Yield(DispatcherPriority.Render);projectWindow.UpdateLayout();var projectEditorBitmap=Ui.Capture(projectWindow);var projectEditorEncoder=new PngBitmapEncoder();projectEditorEncoder.Frames.Add(BitmapFrame.Create(projectEditorBitmap));
            using(var file=File.Create(Path.Combine(App.SmokeDirectory,"project-editor.png")))projectEditorEncoder.Save(file);projectWindow.Close();
            engine.State.Culture="ru";ui.Refresh();
            // While the hold-open file exists, the window stays open and the marker is polled
            // every 100 ms. It closes 500 ms after the file is gone.
            var openMarker=Path.Combine(App.SmokeDirectory,"hold-open");
            while(File.Exists(openMarker))await Task.Delay(100);
            await Task.Delay(500);
            Close();
        }
        else
        {
            // Each tick starts a connection check while not authenticated. When authenticated and
            // connected it browses again and shows any error as a translated code.
            connectionTimer.Tick+=async(_,_)=>{if(!engine.IsAuthenticated)StartConnectionCheck();else if(engine.IsConnected)try{await Browse();}catch(Exception ex){connection.Text=ui.T(ClientEngine.Code(ex));}};connectionTimer.Start();
            StartConnectionCheck();Refresh();
        }
    }
    private bool smokeTest;
    private Task EditSelectedAsync()
    {
        // With no ProjectRow selected, a completed task is returned and nothing is edited.
        if(local.SelectedItem is not ProjectRow row)return Task.CompletedTask;
        return Edit(row.Value);
    }
    private async Task PublishSelectedAsync()
    {
        if(local.SelectedItem is not ProjectRow row)return;
        // The progress window supplies the progress reporter and cancellation token that are
        // passed to engine.PublishAsync.
        await ProjectProgressWindow.RunAsync(this,ui,(progress,ct)=>engine.PublishAsync(row.Value,progress,ct));
    }
}
