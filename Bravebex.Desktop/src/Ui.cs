using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Bravebex.Core;
using Qs.Client;

namespace Bravebex.Desktop;

/// <summary>
/// Builds controls whose texts follow the culture function: every text is set now and again on each
/// <see cref="Refresh"/>. Button actions count in <see cref="PendingActions"/> while they run.
/// </summary>
internal sealed class Ui(Func<string> culture)
{
    readonly List<Action> refreshers = [];
    readonly Dictionary<string, Func<Task>> actions = [];
    internal static int PendingActions { get; private set; }
    internal static event Action? ActionStateChanged;
    internal string T(string key) => TextCatalog.Translate(key, culture());
    internal void OnRefresh(Action action) => refreshers.Add(action);
    internal void Refresh() { foreach (var action in refreshers.ToArray()) action(); }
    internal void Text(string key, Action<string> set) => Add(() => set(T(key)));
    void Add(Action apply) { apply(); OnRefresh(apply); }
    /// <summary>Sets the named property (a menu item's Header unless told) to the text.</summary>
    internal void Add(FrameworkElement element, string key, string property = "Header") => Add(element, () => T(key), property);
    internal void Add(FrameworkElement element, Func<string> text, string property = "Header") => Add(() => element.GetType().GetProperty(property)!.SetValue(element, text()));
    /// <summary>Chooses the culture: the engine keeps it, then every text is set again.</summary>
    internal void SetCulture(string value) { LanguageSelector.Select(value); Refresh(); }
    internal TextBlock Label(string key) { var label = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new(0, 4, 0, 4) }; Text(key, v => label.Text = v); return label; }
    internal CheckBox Check(string key, bool value) { var box = new CheckBox { IsChecked = value, Margin = new(0, 6, 16, 6) }; Text(key, v => box.Content = v); return box; }
    internal StackPanel Field(string key, FrameworkElement input) { var field = new StackPanel { Margin = new(0, 4, 12, 4), MinWidth = 160 }; field.Children.Add(Label(key)); field.Children.Add(input); return field; }
    /// <summary>
    /// A button that runs the action once at a time; a failure shows its code's text. The same
    /// action runs through <see cref="Click"/>, which leaves the failure to its caller.
    /// </summary>
    internal Button Button(string key, Func<Task> action)
    {
        var button = new Button { Margin = new(0, 4, 8, 4), Padding = new(14, 6, 14, 6) };
        Text(key, v => button.Content = v); actions[key] = action;
        button.Click += async (_, _) =>
        {
            button.IsEnabled = false;
            try { await Run(action); }
            catch (Exception ex) { MessageBox.Show(T(ClientEngine.Code(ex)), "QuickShare", MessageBoxButton.OK, MessageBoxImage.Warning); }
            finally { button.IsEnabled = true; }
        };
        return button;
    }
    internal Task Click(string key) => Run(actions[key]);
    internal static async Task Run(Func<Task> action)
    {
        PendingActions++; ActionStateChanged?.Invoke();
        try { await action(); }
        finally { PendingActions--; ActionStateChanged?.Invoke(); }
    }
    internal void Column(DataGrid grid, string property, string key, double width)
    {
        var column = new DataGridTextColumn { Binding = new Binding(property), Width = new DataGridLength(width, DataGridLengthUnitType.Star), ElementStyle = new Style(typeof(TextBlock)) { Setters = { new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap) } } };
        Text(key, v => column.Header = v); grid.AutoGenerateColumns = false; grid.Columns.Add(column);
    }
    /// <summary>A bar of the row's Percent (0 to 100), running while the row IsPreparing.</summary>
    internal void ProgressColumn(DataGrid grid)
    {
        var bar = new FrameworkElementFactory(typeof(ProgressBar));
        bar.SetValue(ProgressBar.MaximumProperty, 100.0); bar.SetValue(FrameworkElement.HeightProperty, 14.0);
        bar.SetBinding(ProgressBar.ValueProperty, new Binding("Percent") { Mode = BindingMode.OneWay }); bar.SetBinding(ProgressBar.IsIndeterminateProperty, new Binding("IsPreparing"));
        var column = new DataGridTemplateColumn { CellTemplate = new DataTemplate { VisualTree = bar }, Width = new DataGridLength(2, DataGridLengthUnitType.Star) };
        Text("Progress", v => column.Header = v); grid.Columns.Add(column);
    }
    internal static WrapPanel Flow(params UIElement[] items) { var flow = new WrapPanel { Margin = new(0, 4, 0, 4) }; foreach (var item in items) flow.Children.Add(item); return flow; }
    /// <summary>The top part above a body that fills the rest.</summary>
    internal static DockPanel Panel(UIElement top, UIElement body) { var panel = new DockPanel { Margin = new(16, 8, 16, 16) }; DockPanel.SetDock(top, Dock.Top); panel.Children.Add(top); panel.Children.Add(body); return panel; }
    /// <summary>The table, with the empty note over it; the caller shows the note when there are no rows.</summary>
    internal static Grid TableOrEmpty(DataGrid table, TextBlock empty) { empty.Margin = new(12); empty.VerticalAlignment = VerticalAlignment.Top; return new Grid { Children = { table, empty } }; }
    internal static RenderTargetBitmap Capture(FrameworkElement element)
    {
        var bitmap = new RenderTargetBitmap(Math.Max(1, (int)element.ActualWidth), Math.Max(1, (int)element.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(element); return bitmap;
    }
}
