/*
 * Loads text documents embedded in the assembly and shows them in an owned window with a drop-down
 * selector. CreateWindow lists two fixed entries followed by one entry per name from Licenses.
 * Picking an entry passes its resource suffix to Read and fills a read-only text box with the
 * result.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace Bravebex.Desktop;

// Reads bundled plain-text documents (quick start and third-party license texts)
// from the assembly's embedded resources.
internal static class ClientDocuments
{
    /// <summary>
    /// Every resource name is Prefix plus a relative name. For example,
    /// "QuickShare.Documents.Licenses.X.txt" is listed by Licenses as "X.txt", and CreateWindow
    /// adds "Licenses." back before calling Read.
    /// </summary>
    private const string Prefix = "QuickShare.Documents.";

    // License text files are discovered at runtime under Licenses/, so adding a new
    // third-party license to that folder needs no change here.
    internal static string[] Licenses => typeof(ClientDocuments).Assembly.GetManifestResourceNames()
        .Where(name => name.StartsWith(Prefix + "Licenses.", StringComparison.Ordinal))
        .Select(name => name[(Prefix.Length + "Licenses.".Length)..])
        .Order(StringComparer.Ordinal)
        .ToArray();

    internal static string Read(string name)
    {
        // A missing resource throws instead of returning empty text, so a bad entry fails inside
        // the selector's SelectionChanged handler.
        var stream = typeof(ClientDocuments).Assembly.GetManifestResourceStream(Prefix + name)
            ?? throw new InvalidOperationException("Missing embedded document: " + name);
        using (stream)
        using (var reader = new StreamReader(stream))
        {
            return reader.ReadToEnd();
        }
    }

    internal static Window CreateWindow(Window owner, Ui ui)
    {
        // If the attribute is absent, version is null and the title shows nothing in its place.
        var version = typeof(ClientDocuments).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        var window = new Window
        {
            Owner = owner,
            Title = $"QuickShare {version} — {ui.T("HelpAndLicenses")}",
            Width = 840,
            Height = 650,
            MinWidth = 480,
            MinHeight = 360,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            Style = (Style)Application.Current.FindResource(typeof(Window)),
            Icon = owner.Icon
        };
        // QuickStart is first, so selecting index 0 later opens it by default.
        var documents = new[] { new Document("QuickStart", ui.T("QuickStart")), new Document("Notices", ui.T("ThirdPartyNotices")) }
            .Concat(Licenses.Select(name => new Document("Licenses." + name, name)))
            .ToArray();
        var selector = new ComboBox { Name = "DocumentSelector", ItemsSource = documents, Margin = new Thickness(0, 0, 0, 12) };
        var text = new TextBox
        {
            Name = "DocumentText",
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Margin = new Thickness(0),
            Padding = new Thickness(12),
            VerticalContentAlignment = VerticalAlignment.Top
        };
        selector.SelectionChanged += (_, _) =>
        {
            // ScrollToHome makes each newly chosen document start at the top rather than keep the
            // previous scroll offset.
            if (selector.SelectedItem is Document document) { text.Text = Read(document.Name); text.ScrollToHome(); }
        };
        // IsCancel lets the Escape key trigger this button.
        var close = new Button { Content = ui.T("Close"), IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        close.Click += (_, _) => window.Close();
        var panel = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(selector, Dock.Top); panel.Children.Add(selector);
        DockPanel.SetDock(close, Dock.Bottom); panel.Children.Add(close);
        panel.Children.Add(text);
        window.Content = panel;
        // This runs after the handler is attached, so the initial selection change loads the first
        // document.
        selector.SelectedIndex = 0;
        return window;
    }

    private sealed record Document(string Name, string Title)
    {
        /// <summary>
        /// The ComboBox has no DisplayMemberPath, so it shows each item through ToString and
        /// displays the localized title.
        /// </summary>
        public override string ToString() => Title;
    }
}
