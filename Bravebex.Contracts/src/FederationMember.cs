namespace Bravebex.Contracts;

/// <summary>One federation node: its identity, public endpoint and public key.</summary>
public record FederationMember(Guid NodeId, string Url, string PublicKey);
