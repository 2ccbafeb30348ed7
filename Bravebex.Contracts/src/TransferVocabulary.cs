namespace Bravebex.Contracts;

public enum TransferOperation
{
    Download,
    Upload,
    Delete,
    /// <summary>Named by the activity summary, which leaves it out of the counts; the relay sends no such transfer.</summary>
    Header,
}

public enum TransferState
{
    /// <summary>
    /// Paused is a state distinct from Failed; ordinal values follow declaration order.
    /// </summary>
    Started,
    Succeeded,
    Failed,
    Paused,
    /// <summary>Bytes are moving; Started waits for the owner's device.</summary>
    Running,
}

public enum TransferTransport
{
    /// <summary>
    /// Relay goes through the server; Direct is peer-to-peer.
    /// </summary>
    Relay,
    Direct,
}

// Presence is what other users see; there is no signed-in-but-hidden state.
public enum UserPresence
{
    Online,
    Away,
    Busy,
    Offline,
}
