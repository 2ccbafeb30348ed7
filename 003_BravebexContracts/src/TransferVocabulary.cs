namespace Bravebex.Contracts;

public enum TransferOperation
{
    Download,
    Upload,
    Delete,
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
