using System;
using System.Collections.Generic;

namespace Bravebex.Contracts;

/// <summary>
/// Every setting a Project has, including the grants that say what individual
/// users may do with it. It is one of the replica's own records, which is why it
/// carries a stamp.
/// </summary>
/// <param name="RequiresPassword">
/// Whether the project asks for a password before it will show anyone in.
/// </param>
/// <param name="PublicPermissions">
/// What the public audience may do with the project.
/// </param>
/// <param name="ExcludedPaths">
/// The names, within the Project, of things which should never be sent anywhere.
/// </param>
public record ProjectSettings(
    Guid Id,
    Guid DeviceId,
    string Name,
    ShareAudience Audience,
    SharePermission PublicPermissions,
    bool RequiresPassword,
    bool IsEnabled,
    long Version,
    List<ProjectGrant> Grants,
    List<string> ExcludedPaths)
{
    /// <summary>
    /// The stamp is not a constructor parameter, so it keeps its default unless an object
    /// initializer or a with expression sets it. A with expression carries the existing stamp into
    /// the copy. Record equality still compares it, so two settings that differ only by stamp are
    /// not equal. Deconstruct leaves it out.
    /// </summary>
    public ReplicaStamp Stamp { get; init; }
    /// <summary>The project's browser download link, or null while it has none.</summary>
    public Guid? BrowserLinkId { get; init; }
    public List<GroupPermissionRequest> Groups { get; init; } = [];
}

/// <summary>
/// A single user's permissions on a Project, with the email address the grant
/// was made for.
/// </summary>
public record ProjectGrant(string UserId, string Email, SharePermission Permissions)
{
    public string UserName { get; init; } = "";
    /// <summary>Granted through one of the owner's access groups rather than directly.</summary>
    public bool FromGroup { get; init; }
}

/// <summary>
/// Everything which can need changing in a Project's settings at once. `Version`
/// is the one the page was shown, echoed back with the edit.
///
/// The password is the odd one out: `PasswordAction` says what to do about the
/// existing one, and `Password` carries a new one when one is being set.
/// </summary>
public record UpdateProjectSettings(
    long Version,
    string Name,
    ShareAudience Audience,
    SharePermission PublicPermissions,
    bool IsEnabled,
    string PasswordAction,
    string? Password,
    List<UserPermissionRequest> Grants,
    List<string> ExcludedPaths);

/// <summary>
/// What came back from a save or an add: the Project's id, its revision and
/// version, and the replica's stamp.
/// </summary>
public record PublishResult(Guid Id, Guid Revision, long Version)
{
    /// <summary>
    /// As with the settings, the stamp sits outside the positional parameters. Deconstruct never
    /// yields it, but equality includes it, and a result built without an initializer carries the
    /// default stamp.
    /// </summary>
    public ReplicaStamp Stamp { get; init; }
}

/// <summary>
/// An entry found by a search, together with the project it turned up in.
/// </summary>
public record FileSearchHit(ShareSummary Project, ShareEntryRequest Entry);
