using Bravebex.Contracts;
using Microsoft.AspNetCore.SignalR.Client;

namespace Qs.Client;

/// <summary>Chat with other users, the blacklist that refuses it, and finding a user by name.</summary>
public sealed partial class ClientEngine
{
    /// <summary>A message sent to this account, as the hub hands it over.</summary>
    public event Action<ChatMessageInfo>? ChatMessageReceived;

    /// <summary>Everyone this account has exchanged messages with, the latest first.</summary>
    public Task<List<ChatConversation>> GetChatConversationsAsync(CancellationToken ct = default) => GetAsync<List<ChatConversation>>("/api/chat", ct);

    /// <summary>
    /// Up to <see cref="ChatProtocol.PageSize"/> messages with a user, oldest first: the latest ones, or
    /// those before the message <paramref name="before"/>. Reading marks what was sent here as delivered.
    /// </summary>
    public Task<ChatHistory> GetChatHistoryAsync(string userId, Guid? before = null, CancellationToken ct = default)
        => GetAsync<ChatHistory>($"/api/chat/{Uri.EscapeDataString(userId)}{(before is { } id ? $"?before={id}" : "")}", ct);

    /// <summary>Sends a message; its <see cref="ChatMessageInfo.Delivery"/> says whether the user was online.</summary>
    public Task<ChatMessageInfo> SendChatMessageAsync(string recipientId, string text, CancellationToken ct = default)
    {
        text = text.Trim();
        if (text.Length == 0) throw new ClientException("ChatMessageEmpty");
        if (text.Length > ChatProtocol.MaxTextLength) throw new ClientException("ChatMessageTooLong");
        return PostAsync<ChatMessageInfo>("/api/chat", new SendChatMessage(Guid.NewGuid(), recipientId, text), ct);
    }

    /// <summary>Other users whose name contains <paramref name="name"/>, a page of <see cref="ChatProtocol.PageSize"/>.</summary>
    public Task<ChatUserPage> FindChatUsersAsync(string? name, int page = 1, CancellationToken ct = default)
        => GetAsync<ChatUserPage>($"/api/chat/users?name={Uri.EscapeDataString(name?.Trim() ?? "")}&page={Math.Max(1, page)}", ct);

    public Task<List<BlockedUser>> GetBlacklistAsync(CancellationToken ct = default) => GetAsync<List<BlockedUser>>("/api/blacklist", ct);
    /// <summary>A blocked user can no longer send this account messages.</summary>
    public Task BlockUserAsync(string? id) => PostAsync($"/api/blacklist/{Uri.EscapeDataString(id ?? "")}", null);
    public Task UnblockUserAsync(string id) => DeleteAsync($"/api/blacklist/{Uri.EscapeDataString(id)}");

    /// <summary>The account with that user name, or <c>UserNotFound</c>.</summary>
    public Task<ResolvedUser> ResolveAccountUserAsync(string name) => GetAsync<ResolvedUser>($"/api/users/by-name?name={Uri.EscapeDataString(name.Trim())}");

    partial void OnHubChat(HubConnection hub) => hub.On<ChatMessageInfo>(ChatProtocol.Receive, m => ChatMessageReceived?.Invoke(m));
}
