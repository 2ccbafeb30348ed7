using System;
using System.Collections.Generic;

namespace Bravebex.Contracts;

/// <summary>One friend-to-friend chat message.</summary>
public record SendChatMessage(Guid Id, string RecipientId, string Text)
{
    /// <summary>
    /// Null when the sender supplies no time.
    /// </summary>
    public DateTime? SentAtUtc { get; init; }
}

/// <summary>A chat message together with its delivery state.</summary>
public record ChatMessageInfo(Guid Id, string SenderId, string RecipientId, string Text,
    DateTime SentAtUtc)
{
    /// <summary>
    /// When not set, this holds the zero value of ChatDeliveryState, which cannot be told apart
    /// from explicitly setting that member.
    /// </summary>
    public ChatDeliveryState Delivery { get; init; }
}

/// <summary>Chat message submission result.</summary>
public record ChatRelayResult(bool Delivered);

public record FederatedChat(ChatMessageInfo Message, Guid SessionId);

public record ChatHistory(List<ChatMessageInfo> Items, bool HasMore);

public record ChatConversation(ChatUser User, ChatMessageInfo LastMessage);
