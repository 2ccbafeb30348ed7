// Part of the coordinator stand-in (see Program.cs): chat messages and blocked users.
using Bravebex.Contracts;

namespace Bravebex.Coordinator;

public sealed partial class Store
{
    /// <summary>Every chat message, in the order sent.</summary>
    public readonly List<ChatMessageInfo> Messages = [];
    /// <summary>Who blocked whom, and when.</summary>
    public readonly Dictionary<(string Blocker, string Blocked), DateTime> Blocks = [];
    public ChatUser ChatUser(User user) => new(user.Id, user.Name, PresenceOf(user));
}
