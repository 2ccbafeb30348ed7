using Bravebex.Contracts;
using Microsoft.AspNetCore.SignalR.Client;

namespace Qs.Client;

/// <summary>Chat with other users, the blacklist that refuses it, and finding a user by name.</summary>
public sealed partial class ClientEngine
{
    /// <summary>A message sent to this account, or the new delivery state of one it sent, as the hub hands it over.</summary>
    public event Action<ChatMessageInfo>? ChatReceived;

    /// <summary>Everyone this account has exchanged messages with, the latest first.</summary>
    public Task<List<ChatConversation>> ChatConversationsAsync(CancellationToken ct = default) => GetAsync<List<ChatConversation>>("/api/chat", ct);

    /// <summary>
    /// Up to <see cref="ChatProtocol.PageSize"/> messages with a user, oldest first: the latest ones, or
    /// those sent before <paramref name="before"/>. Reading marks what was sent here as delivered.
    /// </summary>
    public Task<ChatHistory> ChatHistoryAsync(string userId, DateTime? before, CancellationToken ct = default)
        => GetAsync<ChatHistory>($"/api/chat/{Uri.EscapeDataString(userId)}{(before is { } time ? $"?before={time.ToUniversalTime():O}" : "")}", ct);

    /// <summary>Sends a message; its <see cref="ChatMessageInfo.Delivery"/> says whether the user was online.</summary>
    public Task<ChatMessageInfo> SendChatAsync(string userId, string text)
    {
        text = text.Trim();
        if (text.Length == 0) throw new ClientException("ChatMessageEmpty");
        if (text.Length > ChatProtocol.MaxTextLength) throw new ClientException("ChatMessageTooLong");
        return PostAsync<ChatMessageInfo>("/api/chat", new SendChatMessage(Guid.NewGuid(), userId, text));
    }

    /// <summary>Other users whose name contains <paramref name="query"/>, a page of <see cref="ChatProtocol.PageSize"/>.</summary>
    public Task<ChatUserPage> ChatUsersAsync(string? query, int page, CancellationToken ct = default)
        => GetAsync<ChatUserPage>($"/api/chat/users?name={Uri.EscapeDataString(query?.Trim() ?? "")}&page={Math.Max(1, page)}", ct);

    public Task<List<BlockedUser>> GetBlacklistAsync(CancellationToken ct = default) => GetAsync<List<BlockedUser>>("/api/blacklist", ct);
    /// <summary>A blocked user can no longer send this account messages.</summary>
    public Task BlockUserAsync(string? id) => PostAsync($"/api/blacklist/{Uri.EscapeDataString(id ?? "")}", null);
    public Task UnblockUserAsync(string id) => DeleteAsync($"/api/blacklist/{Uri.EscapeDataString(id)}");

    /// <summary>The account with that user name, or <c>UserNotFound</c>.</summary>
    public Task<ResolvedUser> ResolveAccountUserAsync(string name) => GetAsync<ResolvedUser>($"/api/users/by-name?name={Uri.EscapeDataString(name.Trim())}");

    partial void OnHubChat(HubConnection hub) => hub.On<ChatMessageInfo>(ChatProtocol.Receive, m => ChatReceived?.Invoke(m));
}
