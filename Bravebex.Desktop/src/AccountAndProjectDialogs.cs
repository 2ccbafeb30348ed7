/*
 * Holds the desktop dialogs for changing the password or deleting the account, showing project
 * publication progress, and picking project files, plus helpers that turn local paths into
 * catalogue paths. AccountSecurityWindow sends what the user typed to ClientEngine and reports
 * through Completed whether the call returned without an error. ProjectPaths turns the local paths
 * a user chose into root aliases for an exclusion list, and checks an upload destination.
 * ProjectProgressWindow runs a long operation on the thread pool while its modeless dialog shows
 * progress and keeps the owner window disabled. ProjectSelectionWindow shows the entries as an
 * indented tree of check boxes and returns the checked paths.
 */
using Qs.Client;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Bravebex.Desktop;

/// <summary>
/// One dialog for two actions: delete true asks for the current password and a confirmation tick,
/// delete false asks for the current password plus a new one entered twice.
/// </summary>
internal sealed class AccountSecurityWindow : Window
{
    /// <summary>
    /// Becomes true only after the engine call returns without throwing, and is set just before
    /// Close. It stays false after Cancel or an error.
    /// </summary>
    internal bool Completed { get; private set; }
    internal AccountSecurityWindow(ClientEngine engine, bool delete)
    {
        var ui=new Ui(()=>engine.State.Culture);
        Style = (Style)Application.Current.FindResource(typeof(Window));
        Title = ui.T(delete ? "DeleteAccount" : "ChangePassword");
        Width = 570; Height = delete ? 480 : 630; MinWidth = 450; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var body = new StackPanel { Margin=new(24) };
        body.Children.Add(ProfilePanel.Text(Title, 24, true, "#182838"));
        body.Children.Add(ui.Label(delete ? "DeleteAccountNote" : "PasswordChangeSignIn"));
        var current=new PasswordBox { Name="CurrentPasswordInput", MaxLength=256 };
        var password=new PasswordBox { Name="NewPasswordInput", MaxLength=256 };
        var confirmation=new PasswordBox { Name="ConfirmPasswordInput", MaxLength=256 };
        body.Children.Add(ui.Field("CurrentPassword", current));
        // The new-password and confirmation boxes exist in both modes, but in delete mode they are
        // never shown and stay empty.
        if(!delete){ body.Children.Add(ui.Field("NewPassword", password)); body.Children.Add(ui.Field("ConfirmPassword", confirmation)); body.Children.Add(ui.Label("PasswordRules")); }
        // Built in both modes but added to the window only in delete mode, which is the only mode
        // that reads it.
        var confirmDeletion=ui.Check("ConfirmDeletion", false);
        confirmDeletion.Name="ConfirmAccountDeletion";
        confirmDeletion.MinHeight=48;
        if(delete) body.Children.Add(confirmDeletion);
        var error=new TextBlock { Name="AccountActionError", TextWrapping=TextWrapping.Wrap, Foreground=ThemeManager.Get("ErrorBrush") };
        body.Children.Add(error);
        bool pending=false;
        // While the call runs, pending blocks closing the window and the disabled body blocks a
        // second submit. The finally block lifts both again whether the call fails or succeeds.
        var submit=ui.Button(delete ? "DeleteAccount" : "ChangePassword", async()=>{
            pending=true; body.IsEnabled=false; error.Text="";
            try {
                if(delete) await engine.DeleteAccountAsync(current.Password, confirmDeletion.IsChecked==true);
                else await engine.ChangeAccountPasswordAsync(current.Password, password.Password, confirmation.Password);
                // Completed must be set before Close, because the Closing handler below vetoes any
                // close while pending is still true and Completed is false.
                Completed=true; Close();
            }
            catch(Exception ex){ error.Text=ui.T(ClientEngine.Code(ex)); }
            finally { pending=false; body.IsEnabled=true; }
        });
        if(delete) submit.Background=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xA9,0x31,0x36));
        body.Children.Add(Ui.Flow(submit, ui.Button("Cancel", ()=>{ Close(); return Task.CompletedTask; })));
        Content = new ScrollViewer { Content=body, VerticalScrollBarVisibility=ScrollBarVisibility.Auto };
        // This stops the window from being closed while a request is in flight.
        Closing += (_,e)=>{ if(pending && !Completed) e.Cancel=true; };
        // The password boxes are wiped once the window has closed, so the typed passwords do not
        // stay in the controls.
        Closed += (_,_)=>{ current.Clear(); password.Clear(); confirmation.Clear(); };
    }
}
internal static class ProjectPaths
{
    /// <summary>
    /// Each selected path is compared with every root. If it equals a root, the root alias is used.
    /// If it lies inside a directory root, the alias gets the relative path with '/' separators. If
    /// it contains a root, that root's alias is used but the path does not count as matched.
    /// Example: root C:\Docs with alias Docs and selection C:\Docs\a\b.txt give "Docs/a/b.txt". A
    /// selection that only contains roots throws ExcludedPathOutsideProject.
    /// </summary>
    internal static IReadOnlyList<string> Exclusions(
        IEnumerable<LocalRoot> roots,
        IEnumerable<string> selectedPaths)
    {
        // The roots are materialised once because they are scanned again for every selected path.
        var catalogRoots=roots.ToArray();
        // The set is case-insensitive, so overlapping selections give each alias once. The order
        // of the returned array is not defined.
        var result=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var selected in selectedPaths){
            // Trailing separators are trimmed on both sides, so "C:\Docs\" and "C:\Docs" compare
            // as equal.
            var full=Path.TrimEndingDirectorySeparator(Path.GetFullPath(selected));
            LocalFiles.RejectLinks(full);
            var aliases=new List<string>();
            bool matched=false;
            foreach(var root in catalogRoots){
                var rootPath=Path.TrimEndingDirectorySeparator(Path.GetFullPath(root.Path));
                string alias;
                if(full.Equals(rootPath, StringComparison.OrdinalIgnoreCase)){
                    alias=root.Alias; matched=true;
                } else if(root.IsDirectory && LocalFiles.Within(full, rootPath)){
                    alias=root.Alias+"/"+Path.GetRelativePath(rootPath, full).Replace(Path.DirectorySeparatorChar,'/').Normalize(System.Text.NormalizationForm.FormC);
                    matched=true;
                } else if(LocalFiles.Within(rootPath, full)){
                    alias=root.Alias;
                } else continue;
                // The root alias must be a single segment, and both it and the built alias must
                // pass SafeWirePath. One bad root makes the whole call throw InvalidPath.
                if(!LocalFiles.SafeWirePath(root.Alias) || root.Alias.Contains('/') || !LocalFiles.SafeWirePath(alias))
                    throw new ClientException("InvalidPath");
                aliases.Add(alias);
            }
            if(!matched) throw new ClientException("ExcludedPathOutsideProject");
            foreach(var alias in aliases) result.Add(alias);
        }
        return result.ToArray();
    }
    /// <summary>
    /// A destination ending in '/' names a folder, so the source file's name is appended. Example:
    /// "Docs/in/" with C:\x\r.pdf gives "Docs/in/r.pdf". The result must contain '/', so a bare
    /// "Docs" throws InvalidPath.
    /// </summary>
    internal static string UploadDestination(string destination, string sourceFile)
    {
        var result=destination.Trim();
        if(result.EndsWith('/')) result+=Path.GetFileName(sourceFile).Normalize(System.Text.NormalizationForm.FormC);
        if(!LocalFiles.SafeWirePath(result) || !result.Contains('/')) throw new ClientException("InvalidPath");
        return result;
    }
}
internal static class ProjectProgressWindow
{
    /// <summary>
    /// Returns true when the operation completes and false when it ends with
    /// OperationCanceledException after the Cancel button fired. Any other exception propagates
    /// once the dialog has closed and the owner has been re-enabled.
    /// </summary>
    internal static async Task<bool> RunAsync(
        Window owner,
        Ui ui,
        Func<IProgress<ProjectPublicationProgress>, CancellationToken, Task> operation)
    {
        using var cancellation=new CancellationTokenSource();
        var dialog=new Window {
            Owner=owner,
            Title=ui.T("ProjectPreparing"),
            Width=560,
            Height=320,
            MaxWidth=SystemParameters.WorkArea.Width,
            MaxHeight=SystemParameters.WorkArea.Height,
            WindowStartupLocation=WindowStartupLocation.CenterOwner,
            Style=(Style)Application.Current.FindResource(typeof(Window))
        };
        var body=new StackPanel { Margin=new(24) };
        dialog.Content=new ScrollViewer {
            Content=body,
            VerticalScrollBarVisibility=ScrollBarVisibility.Auto
        };
        var stage=ui.Label("ProjectPreparing");
        var detail=new TextBlock { TextWrapping=TextWrapping.Wrap, Margin=new(0,10,0,10) };
        // The bar runs from 0 to 1000, as tenths of a percent. It stays indeterminate until a
        // report brings a catalog with positive TotalBytes.
        var bar=new ProgressBar { Height=16, Maximum=1000, IsIndeterminate=true };
        // finishing is set in the finally block. It lets the dialog close and drops progress
        // reports that arrive afterwards.
        bool finishing=false;
        // canCancel is written both by the Cancel button on the UI thread and by the progress
        // callback on the worker thread, so both take this lock. The token is cancelled at most
        // once, and never after publishing or saving has begun.
        var cancellationGate=new object();
        bool canCancel=true;
        var cancel=ui.Button("Cancel", ()=>{
            lock(cancellationGate){
                if(canCancel){ cancellation.Cancel(); canCancel=false; }
            }
            stage.Text=ui.T("ProjectCancelling");
            return Task.CompletedTask;
        });
        body.Children.Add(stage);
        body.Children.Add(bar);
        body.Children.Add(detail);
        body.Children.Add(cancel);
        // A Progress<T> created here posts each report back to the UI thread. Reports are ignored
        // once finishing is set or a cancellation was requested.
        IProgress<ProjectPublicationProgress> onUi=new Progress<ProjectPublicationProgress>(value=>{
            if(finishing || cancellation.IsCancellationRequested) return;
            stage.Text=ui.T(value.StageKey);
            cancel.IsEnabled=canCancel;
            bar.IsIndeterminate=value.Catalog?.TotalBytes is null or <=0;
            if(value.Catalog is {} catalog){
                // Example: 250 of 1000 bytes gives 250. The value is capped at 1000 if
                // ProcessedBytes runs past TotalBytes.
                bar.Value=catalog.TotalBytes==0 ? 0 : Math.Min(1000, catalog.ProcessedBytes*1000.0/catalog.TotalBytes);
                detail.Text=$"{catalog.RelativePath}\n{catalog.ProcessedBytes:N0} / {catalog.TotalBytes:N0} B · {catalog.CompletedFiles} / {catalog.TotalFiles}";
            }
        });
        // This callback runs at once on the worker thread, so canCancel is cleared the moment a
        // publishing or saving stage is reported. The queued UI post alone would leave a window in
        // which Cancel could still fire.
        var progress=new Callback(value=>{
            lock(cancellationGate){
                if(value.StageKey is "ProjectPublishing" or "ProjectSaving")
                    canCancel=false;
            }
            onUi.Report(value);
        });
        // The user cannot close the dialog while the operation runs.
        dialog.Closing+=(_,e)=>{ if(!finishing) e.Cancel=true; };
        // The owner's earlier enabled state is restored, rather than simply setting it to true.
        bool wasEnabled=owner.IsEnabled;
        // Show rather than ShowDialog, so the method can go on to await the operation.
        dialog.Show();
        owner.IsEnabled=false;
        try {
            await Task.Run(()=>operation(progress, cancellation.Token));
            return true;
        } catch(OperationCanceledException) when(cancellation.IsCancellationRequested) {
            return false;
        } finally {
            // finishing must be set before Close, or the Closing handler would veto it.
            finishing=true;
            owner.IsEnabled=wasEnabled;
            dialog.Close();
        }
    }
    /// <summary>
    /// Forwards each report at once on the reporting thread, unlike Progress&lt;T&gt;, which posts
    /// it to the UI thread.
    /// </summary>
    private sealed class Callback(Action<ProjectPublicationProgress> action) : IProgress<ProjectPublicationProgress>
    {
        public void Report(ProjectPublicationProgress value)=>action(value);
    }
}
internal sealed class ProjectSelectionWindow : Window
{
    /// <summary>
    /// Stays empty until Publish succeeds with at least one box checked.
    /// </summary>
    internal string[] SelectedPaths { get; private set; }=[];
    internal ProjectSelectionWindow(
        IReadOnlyList<Bravebex.Contracts.ShareEntryRequest> entries,
        IReadOnlyList<string>? initiallySelected=null)
    {
        // Sorting folder by folder, folders first and then by name at each level, puts each
        // folder's box right above its children's boxes.
        var ordered=entries
            .OrderBy(e=>string.Join('\u0001', e.RelativePath.Split('/').Select((part,i)=>(i<e.RelativePath.Count(c=>c=='/')||e.IsDirectory ? "0" : "1")+part)), StringComparer.OrdinalIgnoreCase)
            .ThenByDescending(e=>e.IsDirectory)
            .ThenBy(e=>e.RelativePath, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // With no initial selection every box starts checked and the title asks to choose files.
        // Otherwise only the listed paths start checked, matched case-insensitively.
        var selected=initiallySelected is null
            ? null
            : new HashSet<string>(initiallySelected, StringComparer.OrdinalIgnoreCase);
        var boxes=new Dictionary<string,CheckBox>(StringComparer.OrdinalIgnoreCase);
        // Set during bulk changes. A Click handler that sees it returns without recomputing the
        // folder states.
        bool changing=false;
        Action<bool> setAll=value=>{
            changing=true;
            foreach(var box in boxes.Values) box.IsChecked=value;
            changing=false;
        };
        var body=new StackPanel { Margin=new(24) };
        foreach(var entry in ordered){
            // The indent is 24 pixels per '/' in the path. Example: "a/b/c.txt" has depth 2 and a
            // left margin of 48.
            int depth=entry.RelativePath.Count(c=>c=='/');
            var box=new CheckBox {
                Content=(entry.IsDirectory ? "📁 " : "📄 ")+entry.RelativePath.Split('/')[^1],
                Margin=new(depth*24,8,0,0),
                IsChecked=selected is null || selected.Contains(entry.RelativePath)
            };
            // A folder click pushes its state down to every descendant box. Then each folder,
            // longest path first, takes its state from all its descendant boxes: all checked gives
            // checked, all unchecked gives unchecked, and a mix gives indeterminate (null). Going
            // deepest first means a parent reads subfolder states that are already updated.
            box.Click+=(_,_)=>{
                if(changing) return;
                changing=true;
                if(entry.IsDirectory)
                    foreach(var child in boxes.Where(p=>p.Key.StartsWith(entry.RelativePath+"/",StringComparison.OrdinalIgnoreCase)))
                        child.Value.IsChecked=box.IsChecked==true;
                foreach(var parent in entries.Where(e=>e.IsDirectory)
                             .OrderByDescending(e=>e.RelativePath.Length)){
                    var children=boxes.Where(p=>p.Key.StartsWith(parent.RelativePath+"/",StringComparison.OrdinalIgnoreCase))
                        .Select(p=>p.Value.IsChecked).ToArray();
                    // A folder with no entries under it keeps its own state.
                    if(children.Length>0)
                        boxes[parent.RelativePath].IsChecked=children.All(v=>v==true)
                            ? true
                            : children.All(v=>v==false) ? false : null;
                }
                changing=false;
            };
            boxes[entry.RelativePath]=box;
            body.Children.Add(box);
        }
        // Button labels and the title are looked up with the culture fixed to "en".
        var ui=new Ui(()=>"en");
        var select=ui.Button("SelectAll", ()=>{ setAll(true); return Task.CompletedTask; });
        var clear=ui.Button("ClearAll", ()=>{ setAll(false); return Task.CompletedTask; });
        var publish=ui.Button("Publish", ()=>{
            // Only boxes that are fully checked count. An indeterminate folder is left out, while
            // its checked descendants are still listed.
            SelectedPaths=boxes.Where(p=>p.Value.IsChecked==true).Select(p=>p.Key).ToArray();
            // With nothing checked this throws before DialogResult is set.
            if(SelectedPaths.Length==0) throw new ClientException("ChooseFiles");
            // Setting DialogResult closes a window that was opened with ShowDialog.
            DialogResult=true;
            return Task.CompletedTask;
        });
        var cancel=ui.Button("Cancel", ()=>{ DialogResult=false; return Task.CompletedTask; });
        body.Children.Add(Ui.Flow(select, clear, publish, cancel));
        Title=ui.T(selected is null ? "ProjectChooseFiles" : "ProjectUpdateFiles");
        Width=620; Height=720; MinWidth=500; MinHeight=500; WindowStartupLocation=WindowStartupLocation.CenterOwner;
        Style=(Style)Application.Current.FindResource(typeof(Window));
        Content=new ScrollViewer { Content=body, VerticalScrollBarVisibility=ScrollBarVisibility.Auto };
    }
}
