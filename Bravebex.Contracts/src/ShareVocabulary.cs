using System;

namespace Bravebex.Contracts;

// Wire vocabulary of a share. The server maps these to/from its database entity
// enums; the contract does not reference the Entities project.
[Flags]
public enum SharePermission
{
    /// <summary>
    /// Bit flags: combine with |, e.g. Download|Upload = 3.
    /// </summary>
    None = 0,
    Download = 1,
    Upload = 2,
    Delete = 4,
    /// <summary>May see the project's files; given with Download or Delete.</summary>
    List = 8,
}

public enum ShareAudience
{
    /// <summary>
    /// Everyone needs no user list; SelectedUsers does.
    /// </summary>
    Everyone,
    SelectedUsers,
}
