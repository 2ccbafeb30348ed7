// Stand-in for the coordinator server and for the website's release feed: an ASP.NET Core app that
// keeps accounts, projects, transfers and chat in memory, serves the REST routes under /api and the
// SignalR hub at Protocol.HubPath. Start it with --urls http://127.0.0.1:5080.
using Bravebex.Contracts;
using Microsoft.AspNetCore.Mvc;

namespace Bravebex.Coordinator;

public static class CoordinatorApp
{
    public static Task Main(string[] args) => Create(args).RunAsync();

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSignalR();
        builder.Services.AddSingleton<Store>();
        var app = builder.Build();
        var store = app.Services.GetRequiredService<Store>();
        app.UseWebSockets();
        app.Use(async (context, next) =>
        {
            try { await next(); }
            catch (ApiFailure failure) { context.Response.StatusCode = failure.Status; await context.Response.WriteAsJsonAsync(new ApiError(failure.Message, failure.Message)); }
        });
        app.MapHub<CoordinatorHub>(Protocol.HubPath);
        var api = app.MapGroup("/api");

        // == issue 3: accounts, sessions, presence, cluster
        api.MapGet("/cluster", (HttpContext c) => new ClusterDirectory(store.ClusterId, store.NodeId, 1, 30, 90,
            [new(store.NodeId, app.Configuration["Name"] ?? "Coordinator", $"{c.Request.Scheme}://{c.Request.Host}", "local", true, false)]));
        api.MapPost("/auth/register", (RegisterAccountRequest r) =>
        {
            if (!UserNameRules.IsValid(r.AccountName)) throw new ApiFailure("InvalidUserName");
            if (r.Password != r.ConfirmPassword) throw new ApiFailure("PasswordMismatch");
            if (r.Password.Length < 8) throw new ApiFailure("PasswordTooShort");
            var user = new User { Name = r.AccountName };
            user.SetPassword(r.Password);
            lock (store.Gate) { if (store.ByName(user.Name) is not null) throw new ApiFailure("UserNameTaken", 409); store.Users[user.Id] = user; }
            return new AuthResponse(store.Issue(user), user.Id, user.Name);
        });
        api.MapPost("/auth/login", (LoginRequest r) => store.ByName(r.AccountName) is { } user && user.Checks(r.Password)
            ? new AuthResponse(store.Issue(user), user.Id, user.Name) : throw new ApiFailure("InvalidCredentials", 401));
        api.MapPost("/auth/logout", (HttpContext c) => { lock (store.Gate) store.Sessions.Remove(c.Request.Headers.Authorization.ToString().Replace("Bearer ", "")); });
        api.MapGet("/account/profile", (HttpContext c) =>
        {
            var me = store.Me(c);
            lock (store.Gate)
            {
                var devices = me.Devices.Values.Select(d => new AccountDevice(d.Id, d.Name, d.LastSeenAtUtc, store.IsOnline(d.Id))).ToList();
                return new AccountProfileResponse(me.Id, me.Name, me.CreatedAtUtc, !UserNameRules.IsValid(me.Name), devices)
                {
                    DeviceCount = devices.Count, OnlineDeviceCount = devices.Count(d => d.IsOnline),
                    ActiveSessionCount = store.Sessions.Values.Count(id => id == me.Id),
                };
            }
        });
        api.MapPost("/account/username", (HttpContext c, ChooseUserNameRequest r) =>
        {
            var me = store.Me(c);
            if (!UserNameRules.IsValid(r.UserName)) throw new ApiFailure("InvalidUserName");
            lock (store.Gate) { if (store.ByName(r.UserName) is { } other && other != me) throw new ApiFailure("UserNameTaken", 409); me.Name = r.UserName; }
            return new AuthResponse(c.Request.Headers.Authorization.ToString()[7..], me.Id, me.Name);
        });
        api.MapPost("/account/password", (HttpContext c, ChangeAccountPasswordRequest r) =>
        {
            var me = store.Me(c);
            if (!me.Checks(r.CurrentPassword)) throw new ApiFailure("WrongPassword", 403);
            if (r.NewPassword != r.ConfirmPassword) throw new ApiFailure("PasswordMismatch");
            if (r.NewPassword.Length < 8) throw new ApiFailure("PasswordTooShort");
            lock (store.Gate) { me.SetPassword(r.NewPassword); foreach (var t in store.Sessions.Where(s => s.Value == me.Id).Select(s => s.Key).ToList()) store.Sessions.Remove(t); }
            return new AuthResponse(store.Issue(me), me.Id, me.Name);
        });
        api.MapPost("/account/delete", (HttpContext c, DeleteAccountRequest r) =>
        {
            var me = store.Me(c);
            if (!r.Confirm) throw new ApiFailure("ConfirmationRequired");
            if (!me.Checks(r.Password)) throw new ApiFailure("WrongPassword", 403);
            lock (store.Gate) { store.Users.Remove(me.Id); foreach (var t in store.Sessions.Where(s => s.Value == me.Id).Select(s => s.Key).ToList()) store.Sessions.Remove(t); }
        });
        api.MapPut("/presence", (HttpContext c, PresenceRequest r) => { var me = store.Me(c); me.Presence = r.Presence; return new PresenceResponse(r.Presence) { Stamp = store.Stamp() }; });
        api.MapGet("/users/{id}", (HttpContext c, string id) => { store.Me(c); return store.ById(id) is { } u ? new ChatUser(u.Id, u.Name, store.PresenceOf(u)) : throw new ApiFailure("UserNotFound", 404); });
        // == end issue 3

        // == issue 4: own projects, publishing, browser and access links, groups
        api.MapPost("/projects/{id:guid}", (HttpContext c, Guid id, PublishShareRequest r) =>
        {
            var me = store.Me(c);
            if (string.IsNullOrWhiteSpace(r.Name)) throw new ApiFailure("ProjectNameRequired");
            var grants = store.Grants(r.UserPermissions);
            lock (store.Gate)
            {
                if (!store.Projects.TryGetValue(id, out var p)) store.Projects[id] = p = new() { OwnerId = me.Id, Settings = new(id, r.DeviceId, "", default, default, false, false, 0, [], []) };
                p = store.Owned(me, id, r.ExpectedVersion);
                if (r.Password is { Length: > 0 } || !r.PreservePassword) store.SetPassword(p, r.Password);
                var excluded = r.ExcludedPaths ?? [];
                p.Entries = [.. (r.Entries ?? []).Where(e => !Store.Excluded(e.RelativePath, excluded))];
                var s = store.Changed(p, s => s with { DeviceId = r.DeviceId, Name = r.Name.Trim(), Audience = r.Audience, PublicPermissions = r.PublicPermissions, IsEnabled = true, Grants = grants, ExcludedPaths = excluded });
                return new PublishResult(id, Guid.NewGuid(), s.Version) { Stamp = s.Stamp };
            }
        });
        api.MapPost("/projects/{id:guid}/unpublish", (HttpContext c, Guid id) => store.Changed(store.Owned(store.Me(c), id), s => s with { IsEnabled = false }));
        api.MapDelete("/projects/{id:guid}", (HttpContext c, Guid id) =>
        {
            lock (store.Gate) store.Projects.Remove(store.Owned(store.Me(c), id).Id);
            store.ProjectChanged(id);
        });
        api.MapPost("/projects/{id:guid}/entries", (HttpContext c, Guid id, AccessRequest r) =>
        {
            var me = store.Me(c);
            lock (store.Gate)
            {
                if (!store.Projects.TryGetValue(id, out var p) || !store.Visible(p, me)) throw new ApiFailure("ProjectNotFound", 404);
                if (!store.PasswordOk(p, me, r.Password)) throw new ApiFailure(r.Password is { Length: > 0 } ? "WrongProjectPassword" : "ProjectPasswordRequired", 403);
                return p.Entries;
            }
        });
        api.MapGet("/projects/mine", (HttpContext c) => { var me = store.Me(c); lock (store.Gate) return store.Projects.Values.Where(p => p.OwnerId == me.Id).Select(store.View).ToList(); });
        api.MapPost("/projects/{id:guid}/settings", (HttpContext c, Guid id, UpdateProjectSettings r) =>
        {
            var p = store.Owned(store.Me(c), id, r.Version);
            if (string.IsNullOrWhiteSpace(r.Name)) throw new ApiFailure("ProjectNameRequired");
            var grants = store.Grants(r.Grants);
            if (r.PasswordAction == "set" && r.Password is not { Length: > 0 }) throw new ApiFailure("PasswordRequired");
            if (r.PasswordAction is "set" or "clear") store.SetPassword(p, r.PasswordAction == "set" ? r.Password : null);
            lock (store.Gate) p.Entries = [.. p.Entries.Where(e => !Store.Excluded(e.RelativePath, r.ExcludedPaths))];
            return store.Changed(p, s => s with { Name = r.Name.Trim(), Audience = r.Audience, PublicPermissions = r.PublicPermissions, IsEnabled = r.IsEnabled, Grants = grants, ExcludedPaths = r.ExcludedPaths });
        });
        api.MapPost("/projects/{id:guid}/browser-link", (HttpContext c, Guid id, BrowserLinkRequest r) =>
            store.Changed(store.Owned(store.Me(c), id, r.Version), s => s with { BrowserLinkId = r.Enabled ? s.BrowserLinkId ?? Guid.NewGuid() : null }));
        api.MapPost("/projects/{id:guid}/groups", (HttpContext c, Guid id, ProjectGroupsRequest r) =>
        {
            var me = store.Me(c);
            foreach (var g in r.Groups) store.OwnedGroup(me, g.GroupId);
            return store.Changed(store.Owned(me, id, r.Version), s => s with { Groups = [.. r.Groups.Where(g => g.Permissions != SharePermission.None)] });
        });
        api.MapGet("/projects/{id:guid}/links", (HttpContext c, Guid id) => { var p = store.Owned(store.Me(c), id); lock (store.Gate) return p.Links.Select(Store.Live).ToList(); });
        api.MapPost("/projects/{id:guid}/links", (HttpContext c, Guid id, AccessLinkRequest r) =>
        {
            var p = store.Owned(store.Me(c), id);
            if (string.IsNullOrWhiteSpace(r.Name)) throw new ApiFailure("LinkNameRequired");
            if (r.Permissions == SharePermission.None || (r.Permissions & ~(SharePermission.Download | SharePermission.Upload)) != 0) throw new ApiFailure("ChooseLinkPermission");
            if (r.Days <= 0) throw new ApiFailure("InvalidLinkDays");
            if (r.DownloadLimit <= 0) throw new ApiFailure("InvalidDownloadLimit");
            var link = new AccessLinkInfo(Guid.NewGuid(), r.Name.Trim(), r.Permissions, true, r.Days is { } d ? DateTime.UtcNow.AddDays(d) : null, 0, r.DownloadLimit) { UploadFolder = r.UploadFolder };
            lock (store.Gate) p.Links.Add(link);
            return link;
        });
        api.MapDelete("/projects/{id:guid}/links/{link:guid}", (HttpContext c, Guid id, Guid link) =>
        {
            var p = store.Owned(store.Me(c), id);
            lock (store.Gate) if (p.Links.RemoveAll(l => l.Id == link) == 0) throw new ApiFailure("LinkNotFound", 404);
        });
        api.MapGet("/groups", (HttpContext c) => { var me = store.Me(c); lock (store.Gate) return store.Groups.Values.Where(g => g.OwnerId == me.Id).OrderBy(g => g.Name).Select(store.Info).ToList(); });
        api.MapPost("/groups", (HttpContext c, AccessGroupRequest r) =>
        {
            var me = store.Me(c);
            if (string.IsNullOrWhiteSpace(r.Name)) throw new ApiFailure("GroupNameRequired");
            var group = new AccessGroup { OwnerId = me.Id, Name = r.Name.Trim() };
            lock (store.Gate)
            {
                if (store.Groups.Values.Any(g => g.OwnerId == me.Id && g.Name.Equals(group.Name, StringComparison.OrdinalIgnoreCase))) throw new ApiFailure("GroupNameTaken", 409);
                store.Groups[group.Id] = group;
            }
            return store.Info(group);
        });
        api.MapPost("/groups/{id:guid}/members", (HttpContext c, Guid id, AccessGroupRequest r) =>
        {
            var group = store.OwnedGroup(store.Me(c), id);
            var user = store.ByName(r.Name) ?? throw new ApiFailure("UserNotFound", 404);
            lock (store.Gate) group.Members.Add(user.Id);
            return store.Info(group);
        });
        api.MapDelete("/groups/{id:guid}/members/{user}", (HttpContext c, Guid id, string user) => { var group = store.OwnedGroup(store.Me(c), id); lock (store.Gate) group.Members.Remove(user); });
        api.MapDelete("/groups/{id:guid}", (HttpContext c, Guid id) => { lock (store.Gate) store.Groups.Remove(store.OwnedGroup(store.Me(c), id).Id); });
        // == end issue 4

        // == issue 5: others' projects, transfers through the relay
        // == end issue 5

        // == issue 6: search, subscriptions, chat, account workspace
        // == end issue 6

        // == issue 8: release feed
        // The website's feed for one platform and architecture: the folder named by --Releases holds
        // release.json ({"version","revision"}) and one file per build, "<platform>-<architecture>.exe".
        var releases = app.Configuration["Releases"];
        if (releases is not null)
        {
            app.MapGet("/releases/{platform}/{architecture}", (string platform, string architecture) =>
            {
                var file = new FileInfo(Path.Combine(releases, $"{platform}-{architecture}.exe"));
                if (!file.Exists) return Results.NotFound();
                var release = System.Text.Json.JsonSerializer.Deserialize<ClientRelease>(File.ReadAllText(Path.Combine(releases, "release.json")),
                    System.Text.Json.JsonSerializerOptions.Web)!;
                using var stream = file.OpenRead();
                return Results.Ok(new ClientRelease(platform, release.Version, release.Revision,
                    [new(file.Name, "/releases/files/" + file.Name, file.Length, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)))]));
            });
            app.MapGet("/releases/files/{name}", (string name) => Path.Combine(releases, Path.GetFileName(name)) is var path && File.Exists(path)
                ? Results.File(path, "application/octet-stream") : Results.NotFound());
        }
        // == end issue 8
        return app;
    }
}
