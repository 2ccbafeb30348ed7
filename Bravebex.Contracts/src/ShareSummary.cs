namespace Bravebex.Contracts;

/// <summary>
/// A lightweight listing projection of a share — enough for a file-browser sidebar with online
/// indicators, without the heavyweight <see cref="ShareMetadata.Entries"/> payload.
/// </summary>
/// <seealso cref="ShareMetadata"/>
public record ShareSummary(
    Guid Id,
    string Name,
    bool IsDirectory,
    string OwnerId,
    Guid DeviceId,
    bool IsOnline,
    bool RequiresPassword,
    SharePermission Permissions)
{
    /// <summary>Display name of the device owner, for the sidebar's grouping column.</summary>
    public string OwnerName { get; init; } = "";

    /// <summary>Coarse online status of the share's device.</summary>
    public UserPresence Presence { get; init; }
}
