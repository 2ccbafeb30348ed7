using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Bravebex.Contracts;
using Qs.Client;

namespace Bravebex.Desktop;

/// <summary>
/// The chat tab: conversations and a user search on the left, the open conversation with its
/// history pages and the message box on the right. Messages arrive live from the engine.
/// </summary>
sealed class ChatPanel : UserControl, IDisposable
{
    readonly ClientEngine engine; readonly Ui ui; readonly CancellationTokenSource lifetime = new();
    readonly ListBox conversations = new() { Height = 260 }, users = new() { MinHeight = 160 };
    readonly StackPanel messages = new();
    readonly ScrollViewer scroll;
    readonly TextBlock title = new() { FontSize = 20, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap }, pageText = new() { Margin = new(8, 12, 8, 0) };
    readonly TextBlock error = new() { TextWrapping = TextWrapping.Wrap, Foreground = ThemeManager.Get("ErrorBrush") };
    readonly TextBox text = new() { Name = "ChatMessageInput", MaxLength = ChatProtocol.MaxTextLength, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 70, MaxHeight = 160, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    readonly TextBox query = new() { Name = "ChatUserQuery", Width = 200, MaxLength = 12 };
    readonly Button older;
    readonly List<ChatMessageInfo> history = [];
    List<ChatConversation> chats = []; List<ChatUser> found = [];
    ChatUser? open; bool hasMore; string? session; int userPage = 1, userTotal;

    internal ChatPanel(ClientEngine engine, Ui ui)
    {
        this.engine = engine; this.ui = ui; Name = "ChatPage";
        scroll = new() { Content = messages, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new(0, 8, 0, 8) };
        // Older pages end just before the earliest message shown.
        older = ui.Button("ChatOlder", () => LoadHistoryAsync(history.Count == 0 ? null : history[0].SentAtUtc));
        var left = new StackPanel { Width = 340, Margin = new(0, 0, 16, 0) };
        left.Children.Add(ui.Label("ChatConversations")); left.Children.Add(conversations); left.Children.Add(ui.Field("ChatFindUser", query));
        left.Children.Add(Ui.Flow(ui.Button("FindUser", () => FindAsync(1)), ui.Button("Previous", () => userPage > 1 ? FindAsync(userPage - 1) : Task.CompletedTask), pageText,
            ui.Button("Next", () => userPage * ChatProtocol.PageSize < userTotal ? FindAsync(userPage + 1) : Task.CompletedTask)));
        left.Children.Add(users);
        var top = new StackPanel { Children = { title, older } };
        var bottom = new StackPanel { Children = { error, text, ui.Button("ChatSend", SendAsync) } };
        var page = new DockPanel { Margin = new(16) };
        DockPanel.SetDock(left, Dock.Left); DockPanel.SetDock(top, Dock.Top); DockPanel.SetDock(bottom, Dock.Bottom);
        page.Children.Add(left); page.Children.Add(top); page.Children.Add(bottom); page.Children.Add(scroll); Content = page;
        // Choosing a user in either list opens that chat; the selection Render restores for the
        // open user is passed over.
        foreach (var list in new[] { conversations, users })
            list.SelectionChanged += async (_, _) =>
            {
                if (list.SelectedItem is ListBoxItem { Tag: ChatUser user } && user.Id != open?.Id)
                    try { await OpenAsync(user); } catch (Exception ex) { error.Text = ui.T(ClientEngine.Code(ex)); }
            };
        // Enter sends; Shift+Enter starts a new line.
        text.PreviewKeyDown += async (_, e) =>
        {
            if (e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.None) return;
            e.Handled = true;
            try { await ui.Click("ChatSend"); } catch (Exception ex) { error.Text = ui.T(ClientEngine.Code(ex)); }
        };
        engine.ChatReceived += Received;
        IsVisibleChanged += (_, _) => { if (IsVisible) _ = LoadAsync(); };
        ui.OnRefresh(Render); Render();
    }

    /// <summary>A new session (sign-in, switch, sign-out) drops everything shown for the old one.</summary>
    internal void RefreshSession()
    {
        var next = engine.IsAuthenticated ? engine.State.Token?.AccessToken : null;
        if (next == session) return;
        session = next; open = null; history.Clear(); chats = []; found = []; hasMore = false; userPage = 1; userTotal = 0; text.Clear(); error.Text = "";
        Render();
        if (session is not null) _ = LoadAsync();
    }

    internal async Task OpenAsync(ChatUser user)
    {
        open = user; history.Clear(); hasMore = false; error.Text = ""; Render();
        await LoadHistoryAsync(null);
        text.Focus();
    }

    /// <summary>Reloads the conversations; a failure shows in the panel because nothing awaits it.</summary>
    async Task LoadAsync()
    {
        var key = session;
        if (key is null || lifetime.IsCancellationRequested) return;
        try
        {
            var list = await engine.ChatConversationsAsync(lifetime.Token);
            if (key != session) return;
            // The open user's presence follows the fresh list.
            chats = list; open = chats.FirstOrDefault(c => c.User.Id == open?.Id)?.User ?? open; error.Text = ""; Render();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception ex) { if (key == session) error.Text = ui.T(ClientEngine.Code(ex)); }
    }

    async Task LoadHistoryAsync(DateTime? before)
    {
        var key = session; var who = open;
        if (who is null) return;
        var page = await engine.ChatHistoryAsync(who.Id, before, lifetime.Token);
        // A page for a chat that was left or a session that ended meanwhile is dropped.
        if (key != session || open?.Id != who.Id) return;
        hasMore = page.HasMore; Merge(page.Items); Render();
        if (before is null) scroll.ScrollToEnd();
    }

    async Task FindAsync(int page)
    {
        var key = session;
        var result = await engine.ChatUsersAsync(query.Text.Trim(), page, lifetime.Token);
        if (key != session) return;
        userPage = result.Page; userTotal = result.Total; found = result.Items; Render();
    }

    async Task SendAsync()
    {
        var who = open; var body = text.Text.Trim();
        if (who is null || body.Length == 0) return;
        var sent = await engine.SendChatAsync(who.Id, body);
        // The box is cleared only once the message is stored, so a failed send keeps the text.
        text.Clear();
        if (open?.Id == who.Id) { Merge([sent]); Render(); scroll.ScrollToEnd(); }
        await LoadAsync();
    }

    /// <summary>Runs on the hub's thread; the message joins the open chat when it belongs to it.</summary>
    void Received(ChatMessageInfo message) => Dispatcher.BeginInvoke(() =>
    {
        if (session is null) return;
        if (open is { } who && (message.SenderId == who.Id || message.RecipientId == who.Id)) { Merge([message]); Render(); scroll.ScrollToEnd(); }
        _ = LoadAsync();
    });

    /// <summary>A message already shown is replaced, so a later delivery state wins; the history stays in time order.</summary>
    void Merge(IEnumerable<ChatMessageInfo> items)
    {
        foreach (var message in items) { history.RemoveAll(m => m.Id == message.Id); history.Add(message); }
        history.Sort((a, b) => a.SentAtUtc.CompareTo(b.SentAtUtc));
    }

    void Render()
    {
        ListBoxItem Item(ChatUser user, string more) => new() { Tag = user, Content = new TextBlock { Text = $"{user.Name} · {ui.T("Presence" + user.Presence)}{more}", TextTrimming = TextTrimming.CharacterEllipsis } };
        conversations.ItemsSource = chats.Select(c => Item(c.User, " — " + c.LastMessage.Text.ReplaceLineEndings(" "))).ToArray();
        users.ItemsSource = found.Select(u => Item(u, "")).ToArray();
        foreach (var list in new[] { conversations, users }) list.SelectedItem = list.Items.Cast<ListBoxItem>().FirstOrDefault(i => ((ChatUser)i.Tag).Id == open?.Id);
        pageText.Text = $"{userPage} / {Math.Max(1, (userTotal + ChatProtocol.PageSize - 1) / ChatProtocol.PageSize)}";
        title.Text = open is null ? ui.T("ChatChooseUser") : $"{open.Name} · {ui.T("Presence" + open.Presence)}";
        // Visibility, not IsEnabled, because the button helper enables the button again after each click.
        older.Visibility = hasMore ? Visibility.Visible : Visibility.Collapsed; text.IsEnabled = open is not null;
        messages.Children.Clear();
        var me = engine.State.Token?.UserId;
        foreach (var message in history)
        {
            // Own messages sit on the right and carry their delivery state.
            var mine = message.SenderId == me;
            messages.Children.Add(new TextBlock
            {
                Text = $"{message.SentAtUtc.ToLocalTime():g} · {(mine ? ui.T("ChatYou") + " · " + ui.T("Chat" + message.Delivery) : open?.Name)}\n{message.Text}",
                TextWrapping = TextWrapping.Wrap, Margin = new(mine ? 80 : 0, 6, mine ? 0 : 80, 6), HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left
            });
        }
    }

    public void Dispose() { engine.ChatReceived -= Received; lifetime.Cancel(); lifetime.Dispose(); }
}
