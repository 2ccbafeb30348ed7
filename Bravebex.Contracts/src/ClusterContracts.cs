using System;
using System.Collections.Generic;

namespace Bravebex.Contracts;

/// <summary>Directory entry for one coordinator node in the cluster.</summary>
public record CoordinatorEndpoint(
    Guid Id,
    string Name,
    string Url,
    string Region,
    bool Available,
    bool Draining
);

/// <summary>Cluster-wide directory containing all coordinator endpoints and metadata.</summary>
public record ClusterDirectory(
    Guid ClusterId,
    Guid CurrentNodeId,
    long Version,
    int ProbeIntervalSeconds,
    int FailoverTimeoutSeconds,
    List<CoordinatorEndpoint> Nodes
)
{
    /// <summary>Optional family aliases for this directory.</summary>
    public Guid[] FamilyAliases { get; init; } = Array.Empty<Guid>();
}
