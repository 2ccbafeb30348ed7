namespace Bravebex.Contracts;

/// <summary>Request to set user presence status.</summary>
public record PresenceRequest(UserPresence Presence);

/// <summary>Response with user presence status and replica stamp.</summary>
public record PresenceResponse(UserPresence Presence)
{
    /// <summary>
    /// Set through an object initializer rather than the constructor, yet still compared in record
    /// equality.
    /// </summary>
    public ReplicaStamp Stamp { get; init; }
}
