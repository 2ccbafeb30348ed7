namespace Bravebex.Contracts;

public static class ChatProtocol
{
    // Fan-out event a node invokes on each recipient's connections: one stored
    // chat message.
    public const string Receive = "ReceiveChatMessage";

    // Per-message and paging bounds.
    public const int MaxTextLength = 4000;
    /// <summary>
    /// Page size for chat history requests.
    /// </summary>
    public const int PageSize = 50;
}
