using System;
using System.Collections.Generic;

namespace Bravebex.Contracts;

/// <summary>A new access link: no days means it never expires, no limit means unlimited downloads.</summary>
public record AccessLinkRequest(string Name, SharePermission Permissions, int? Days, int? DownloadLimit, string? UploadFolder);
public record AccessLinkInfo(Guid Id, string Name, SharePermission Permissions, bool IsEnabled, DateTime? ExpiresAtUtc, int DownloadsStarted, int? DownloadLimit)
{
    public string? UploadFolder { get; init; }
}
/// <summary>One of the owner's access groups with its members.</summary>
public record AccessGroupInfo(Guid Id, string Name, List<ResolvedUser> Members);
/// <summary>A group's name when creating one, a user's name when adding or removing a member.</summary>
public record AccessGroupRequest(string Name);
public record GroupPermissionRequest(Guid GroupId, SharePermission Permissions);
/// <summary>The groups that have access to a project, with the version the change was made from.</summary>
public record ProjectGroupsRequest(long Version, List<GroupPermissionRequest> Groups);
public record BrowserLinkRequest(long Version, bool Enabled);
