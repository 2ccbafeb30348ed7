using System;
using System.Collections.Generic;

namespace Bravebex.Contracts;

/// <summary>
/// First message exchanged between federation nodes. Carries the local
/// node's identity and public key.
/// </summary>
public record FederationHello(
    int Version,
    Guid NodeId,
    Guid FamilyId,
    string Url,
    string PublicKey);

/// <summary>
/// Enrollment so a node can announce its public endpoint and identity to
/// a peer. `FamilyId` is the canonical family principal; `FamilyAliases`
/// are additional family ids that remain valid.
/// </summary>
public record FederationEnrollment(
    string Code,
    FederationMember Member,
    Guid FamilyId,
    Guid[] FamilyAliases);

/// <summary>
/// List of known federation members returned by the server to a joining
/// node, where `FamilyId` remains the canonical family principal and
/// `FamilyAliases` preserve historical family ids.
/// </summary>
public record FederationWelcome(
    Guid FamilyId,
    Guid[] FamilyAliases,
    List<FederationMember> Members);
