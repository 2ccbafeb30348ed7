namespace Bravebex.Contracts;

/// <summary>
/// A replica's logical clock and the node it came from; the default stamp is all zeros, and record
/// equality compares both parts.
/// </summary>
public readonly record struct ReplicaStamp(long Clock, Guid Origin);
