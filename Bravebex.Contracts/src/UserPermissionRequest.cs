namespace Bravebex.Contracts;

/// <summary>
/// A user identifier and their permissions, used in both publish and edit requests.
/// An empty identifier signals a sentinel "public slot" entry — its Permissions apply to
/// unauthenticated callers who are not in the list.
/// </summary>
/// <param name="UserId">Identifier of the user. Empty is the public sentinel.</param>
/// <param name="Permissions">The permissions granted to <paramref name="UserId"/> on the share.</param>
public record UserPermissionRequest(
    string UserId,
    SharePermission Permissions)
{
    /// <summary>Echoes a group-derived grant; the coordinator keeps only direct ones.</summary>
    public bool FromGroup { get; init; }
}
