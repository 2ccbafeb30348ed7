/*
 * Builds WPF pieces for sharing screens: a QR image, a scrollable owned dialog, labeled text
 * inputs, and a prompt that asks how to resolve a file name conflict. The conflict prompt builds
 * and shows its window on the owner's dispatcher and returns the chosen action through a task, so
 * callers on other threads can await it.
 */
using Qs.Client;
using Bravebex.Contracts;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Bravebex.Desktop;
internal static class SharingUi
{
    internal static Image Qr(string value)
    {
        using var stream=new MemoryStream(QrCodes.Png(value));
        // OnLoad reads the pixels during EndInit, so disposing the stream afterwards is fine;
        // Freeze lets other threads use the bitmap.
        var bitmap=new BitmapImage();bitmap.BeginInit();bitmap.CacheOption=BitmapCacheOption.OnLoad;bitmap.StreamSource=stream;bitmap.EndInit();bitmap.Freeze();
        return new Image{Source=bitmap,Width=240,Height=240,Margin=new Thickness(12),ToolTip="QR"};
    }
    /// <summary>
    /// The maximum size is capped to the screen work area, and content taller than the window
    /// scrolls.
    /// </summary>
    internal static Window Dialog(Window owner,Ui ui,string title,UIElement content,double width=720)=>new Window{Owner=owner,Title=ui.T(title),Width=width,Height=700,MinWidth=420,MinHeight=360,MaxHeight=SystemParameters.WorkArea.Height,MaxWidth=SystemParameters.WorkArea.Width,WindowStartupLocation=WindowStartupLocation.CenterOwner,Content=new ScrollViewer{Content=content,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}};
    internal static TextBox Input(string text="",int limit=100)=>new TextBox{Text=text,MaxLength=limit,MinHeight=36,Margin=new Thickness(0,4,0,8)};
    internal static void Field(StackPanel panel,Ui ui,string key,FrameworkElement input){panel.Children.Add(ui.Label(key));panel.Children.Add(input);}
    internal static async Task<FileNameConflictAction> ConflictAsync(Window owner,Ui ui,FileNameConflict conflict,CancellationToken ct)
    {
        // Continuations run asynchronously, so awaiting code never runs inline inside a click or
        // Closed handler.
        var result=new TaskCompletionSource<FileNameConflictAction>(TaskCreationOptions.RunContinuationsAsynchronously);
        await owner.Dispatcher.InvokeAsync(()=>{if(ct.IsCancellationRequested){result.TrySetCanceled(ct);return;}
            var panel=new StackPanel{Margin=new Thickness(24)};panel.Children.Add(ui.Label("FileConflictHelp"));panel.Children.Add(new TextBlock{Text=conflict.RelativePath,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,12,0,12)});
            // The dialog is owned by the active app window, or by owner if none is active.
            var current=Application.Current.Windows.OfType<Window>().FirstOrDefault(w=>w.IsActive)??owner;var dialog=Dialog(current,ui,"FileConflict",panel,540);dialog.Height=360;
            foreach(var action in new[]{FileNameConflictAction.ReplaceExisting,FileNameConflictAction.Skip,FileNameConflictAction.KeepBoth}){var button=ui.Button("Conflict"+action,()=>{result.TrySetResult(action);dialog.Close();return Task.CompletedTask;});if(action==FileNameConflictAction.Skip&&conflict.IsDirectory)button.IsEnabled=false;panel.Children.Add(button);}
            // Closed calls TrySetResult, which does nothing once a button or cancellation has
            // already completed the task. Closing the window without a choice therefore yields
            // ReplaceExisting.
            var registration=ct.Register(()=>owner.Dispatcher.BeginInvoke(()=>{result.TrySetCanceled(ct);dialog.Close();}));dialog.Closed+=(_,_)=>{registration.Dispose();result.TrySetResult(FileNameConflictAction.ReplaceExisting);};dialog.Show();});
        return await result.Task;
    }
}
