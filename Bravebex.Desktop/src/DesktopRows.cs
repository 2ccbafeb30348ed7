using System.Windows;
using System.Windows.Controls;
using Bravebex.Contracts;
using Bravebex.Core;
using Qs.Client;

namespace Bravebex.Desktop;

/// <summary>The tabs in the order MainWindow adds them; the value is the tab's index.</summary>
internal enum MainTab { Projects, Download, Transfers, Search, Activity, Chat, Profile, Subscriptions, BrowserLinks }

/// <summary>One presence in the selector; the box shows its text.</summary>
internal sealed record PresenceChoice(UserPresence Value, string Text) { public override string ToString() => Text; }

internal sealed record SubscriptionRow(TrackedProject Value, string ProjectName, string Owner, string Destination, string Status);

/// <summary>
/// One transfer of the current activity as this user sees it; texts follow the selected language
/// because the rows are made again on each refresh.
/// </summary>
internal sealed record ActivityRow(TransferActivity Value)
{
    static string T(string key) => TextCatalog.Translate(key, LanguageSelector.Selected());
    public string ActivityDirection => (Value.Incoming ? "↓ " : "↑ ") + T(Value.Incoming ? "Incoming" : "Outgoing");
    public string User => Value.UserName;
    public string FileName => Value.FileName;
    /// <summary>A zero-size transfer shows 100 only once it has succeeded; otherwise the ratio is clamped to 0–100.</summary>
    public double Percent => Value.Size == 0 ? Value.State == TransferState.Succeeded ? 100 : 0 : Math.Clamp(100.0 * Value.BytesTransferred / Value.Size, 0, 100);
    public bool IsPreparing => Value.State == TransferState.Running && Value.BytesTransferred == 0;
    public string Status => T(Value.State.ToString());
    public string TransferRoute => T(Value.Transport.ToString());
}

/// <summary>A column whose cells are built for their row by the given function.</summary>
internal sealed class UserActionColumn(Func<object, FrameworkElement> build) : DataGridColumn
{
    protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem) => build(dataItem);
    protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem) => build(dataItem);
}
