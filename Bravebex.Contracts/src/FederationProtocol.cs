namespace Bravebex.Contracts;

// Wire contract of the coordinator-to-coordinator federation channel, separate
// from the client Hub RPC.
public static class FederationProtocol
{
    // Wire version of the federation messages.
    public const int Version = 4;
    // Membership cap.
    public const int MaxMembers = 16;
    // Frame body cap: 32 MiB.
    public const int MaxBodyBytes = 32 * 1024 * 1024;
    // Channel path.
    public const string Path = "/federation";
}
