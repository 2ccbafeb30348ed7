/*
 * Names the client hub's route, the methods the server invokes on clients, and the hub wire
 * version.
 */
namespace Bravebex.Contracts;

public static class Protocol
{
    public const string HubPath = "/hubs/coordinator";

    // Methods the server invokes on connected client hubs.
    public const string TransferRequested = nameof(TransferRequested);
    /// <summary>
    /// nameof makes each wire name equal its identifier, so renaming a constant changes the string
    /// sent.
    /// </summary>
    public const string TransferFinished = nameof(TransferFinished);
    public const string TransferChanged = nameof(TransferChanged);
    public const string ProjectsChanged = nameof(ProjectsChanged);
    public const string ClusterChanged = nameof(ClusterChanged);
    public const string PeerSignal = nameof(PeerSignal);

    public const int Version = 8;
}
