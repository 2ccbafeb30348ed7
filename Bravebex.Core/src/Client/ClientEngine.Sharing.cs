/*
 * Turns the coordinator's endpoints for an owner's project settings, browser link, access links
 * and access groups into single calls. Settings, browser-link and group changes pass the
 * coordinator's answer through Absorb, so a local project whose version differs takes those
 * settings and is saved. Link and group calls return the answer untouched.
 */
using Bravebex.Contracts;

namespace Qs.Client;

/// <summary>The coordinator's side of the owner's projects: settings edits, browser and access links, access groups.</summary>
public sealed partial class ClientEngine
{
    /// <summary>This account's projects as the coordinator has them, from every device.</summary>
    public Task<List<ProjectSettings>> OwnedProjectsAsync() => GetAsync<List<ProjectSettings>>("/api/projects/mine");
    /// <summary>
    /// The answer's version replaces the local one only through Absorb; when the project is not on
    /// this device, the answer is just returned.
    /// </summary>
    public async Task<ProjectSettings> UpdateAccountProjectAsync(Guid id, UpdateProjectSettings settings) => Absorb(await PostAsync<ProjectSettings>($"/api/projects/{id}/settings", settings));
    public async Task<ProjectSettings> SetBrowserLinkAsync(Guid id, long version, bool enabled) => Absorb(await PostAsync<ProjectSettings>($"/api/projects/{id}/browser-link", new BrowserLinkRequest(version, enabled)));
    public async Task<ProjectSettings> SetProjectGroupsAsync(Guid id, ProjectGroupsRequest request) => Absorb(await PostAsync<ProjectSettings>($"/api/projects/{id}/groups", request));

    public Task<List<AccessLinkInfo>> GetAccessLinksAsync(Guid id) => GetAsync<List<AccessLinkInfo>>($"/api/projects/{id}/links");
    public Task<AccessLinkInfo> CreateAccessLinkAsync(Guid id, AccessLinkRequest request) => PostAsync<AccessLinkInfo>($"/api/projects/{id}/links", request);
    public Task RevokeAccessLinkAsync(Guid id, Guid linkId) => DeleteAsync($"/api/projects/{id}/links/{linkId}");

    public Task<List<AccessGroupInfo>> GetAccessGroupsAsync() => GetAsync<List<AccessGroupInfo>>("/api/groups");
    public Task<AccessGroupInfo> CreateAccessGroupAsync(string name) => PostAsync<AccessGroupInfo>("/api/groups", new AccessGroupRequest(name.Trim()));
    /// <summary>
    /// A member is added by user name but removed by user id, which is escaped because it becomes a
    /// path segment.
    /// </summary>
    public Task<AccessGroupInfo> AddAccessGroupMemberAsync(Guid groupId, string userName) => PostAsync<AccessGroupInfo>($"/api/groups/{groupId}/members", new AccessGroupRequest(userName.Trim()));
    public Task RemoveAccessGroupMemberAsync(Guid groupId, string userId) => DeleteAsync($"/api/groups/{groupId}/members/{Uri.EscapeDataString(userId)}");
    public Task DeleteAccessGroupAsync(Guid groupId) => DeleteAsync($"/api/groups/{groupId}");
}
