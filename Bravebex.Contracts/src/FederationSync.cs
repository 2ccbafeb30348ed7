namespace Bravebex.Contracts;

using System.Text.Json.Serialization;

/// `watermark` is the sender's highest committed log position;
/// `familyId` its identity. A response reports `more: false`
/// on its last page.
public record FederationSyncRequest(
    long After,
    bool Snapshot = false,
    long Position = 0,
    long Watermark = 0,
    Guid FamilyId = default,
    Guid[]? FamilyAliases = null,
    List<FederationMember>? Members = null,
    List<ReplicaDocument>? Documents = null)
{
    /// <summary>
    /// JSON without protocolVersion fails to deserialize rather than taking the default; the value
    /// 4 applies only when a request is built in code.
    /// </summary>
    [JsonRequired]
    public int ProtocolVersion { get; init; } = FederationProtocol.Version;
}

public record FederationSyncResponse(
    long Next,
    bool Snapshot,
    long Position,
    long Watermark,
    bool More,
    Guid FamilyId,
    Guid[]? FamilyAliases,
    List<FederationMember>? Members,
    List<ReplicaDocument>? Documents,
    int PendingDocuments = 0)
{
    /// <summary>
    /// A response without protocolVersion is likewise rejected, so an older peer's reply never
    /// passes as version 4.
    /// </summary>
    [JsonRequired]
    public int ProtocolVersion { get; init; } = FederationProtocol.Version;
}
