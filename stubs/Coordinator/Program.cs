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

        // Accounts, sessions, presence, cluster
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
        api.MapPost("/auth/login", (LoginRequest r) => store.ByName(r.AccountName) is { } user && user.PasswordMatches(r.Password)
            ? new AuthResponse(store.Issue(user), user.Id, user.Name) : throw new ApiFailure("InvalidCredentials", 401));
        api.MapPost("/auth/logout", (HttpContext c) => { lock (store.Gate) store.Sessions.Remove(c.Request.Headers.Authorization.ToString().Replace("Bearer ", "")); });
        api.MapGet("/account/profile", (HttpContext c) =>
        {
            var me = store.Me(c);
            lock (store.Gate)
            {
                var devices = me.Devices.Values.Select(d => new AccountDevice(d.Id, d.Name, d.LastSeenAtUtc, store.IsOnline(d.Id))).ToList();
                return store.Counted(me, new AccountProfileResponse(me.Id, me.Name, me.CreatedAtUtc, !UserNameRules.IsValid(me.Name), devices)
                {
                    DeviceCount = devices.Count, OnlineDeviceCount = devices.Count(d => d.IsOnline),
                    ActiveSessionCount = store.Sessions.Values.Count(id => id == me.Id),
                });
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
            if (!me.PasswordMatches(r.CurrentPassword)) throw new ApiFailure("WrongPassword", 403);
            if (r.NewPassword != r.ConfirmPassword) throw new ApiFailure("PasswordMismatch");
            if (r.NewPassword.Length < 8) throw new ApiFailure("PasswordTooShort");
            lock (store.Gate) { me.SetPassword(r.NewPassword); foreach (var t in store.Sessions.Where(s => s.Value == me.Id).Select(s => s.Key).ToList()) store.Sessions.Remove(t); }
            return new AuthResponse(store.Issue(me), me.Id, me.Name);
        });
        api.MapPost("/account/delete", (HttpContext c, DeleteAccountRequest r) =>
        {
            var me = store.Me(c);
            if (!r.Confirm) throw new ApiFailure("ConfirmationRequired");
            if (!me.PasswordMatches(r.Password)) throw new ApiFailure("WrongPassword", 403);
            lock (store.Gate)
            {
                store.Users.Remove(me.Id); foreach (var t in store.Sessions.Where(s => s.Value == me.Id).Select(s => s.Key).ToList()) store.Sessions.Remove(t);
                // The account's projects go with it.
                foreach (var p in store.Projects.Values.Where(p => p.OwnerId == me.Id).ToList()) { store.Projects.Remove(p.Id); store.ProjectChanged(p.Id); }
            }
        });
        api.MapPut("/presence", (HttpContext c, PresenceRequest r) => { var me = store.Me(c); me.Presence = r.Presence; return new PresenceResponse(r.Presence) { Stamp = store.Stamp() }; });
        api.MapGet("/users/{id}", (HttpContext c, string id) => { store.Me(c); return store.ById(id) is { } u ? new ChatUser(u.Id, u.Name, store.PresenceOf(u)) : throw new ApiFailure("UserNotFound", 404); });

        // Own projects, publishing, browser and access links, groups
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
                var settings = store.Changed(p, s => s with { DeviceId = r.DeviceId, Name = r.Name.Trim(), Audience = r.Audience, PublicPermissions = r.PublicPermissions, IsEnabled = true, Grants = grants, ExcludedPaths = excluded });
                return new PublishResult(id, Guid.NewGuid(), settings.Version) { Stamp = settings.Stamp };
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
                return store.Summary(p, me).Permissions.HasFlag(SharePermission.List) ? p.Entries : throw new ApiFailure("PermissionDenied", 403);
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

        // Others' projects, transfers through the relay
        api.MapGet("/shares", (HttpContext c) =>
        {
            var me = store.Me(c);
            lock (store.Gate) return store.Projects.Values.Where(p => p.OwnerId != me.Id && p.Settings.IsEnabled && store.Visible(p, me)).Select(p => store.Summary(p, me)).ToList();
        });
        api.MapPost("/shares/{id:guid}/folders", (HttpContext c, Guid id, AccessRequest r) =>
        {
            var p = store.Access(store.Me(c), id, r.Password, SharePermission.Upload);
            lock (store.Gate) return p.Entries.Where(e => e.IsDirectory).Select(e => e.RelativePath).ToList();
        });
        api.MapPost("/transfers", (HttpContext c, TransferRequest r) =>
        {
            var me = store.Me(c);
            var need = r.Operation switch { TransferOperation.Download => SharePermission.Download, TransferOperation.Upload => SharePermission.Upload, TransferOperation.Delete => SharePermission.Delete, _ => throw new ApiFailure("InvalidOperation") };
            var share = store.Access(me, r.ShareId, r.Password, need);
            var t = new Transfer { ShareId = r.ShareId, OwnerId = share.OwnerId, DeviceId = share.Settings.DeviceId, RequesterId = me.Id, Operation = r.Operation, RelativePath = r.RelativePath, Size = r.Size ?? 0, Sha256 = r.Operation == TransferOperation.Upload ? r.Sha256 : null };
            lock (store.Gate) store.Transfers[t.Id] = t;
            store.Deliver(t);
            return t.Response();
        });
        api.MapGet("/transfers/{id:guid}", (HttpContext c, Guid id) => { var t = store.Transfer(store.Me(c), id); lock (store.Gate) return t.Response(); });
        api.MapPost("/transfers/{id:guid}/resume", (HttpContext c, Guid id, ResumeRequest r) =>
        {
            var me = store.Me(c); var t = store.Transfer(me, id);
            lock (store.Gate)
            {
                if (t.RequesterId != me.Id) throw new ApiFailure("TransferNotFound", 404);
                // A download starts a new attempt at the requester's offset, unless all its bytes are here already; an upload keeps the bytes here (and goes to the owner again after a failure).
                if (t.State == TransferState.Succeeded) return t.Response();
                store.Access(me, t.ShareId, r.Password, t.Operation == TransferOperation.Upload ? SharePermission.Upload : SharePermission.Download);
                if (t.Operation == TransferOperation.Download) { t.Data.SetLength(0); t.Fetched = t.Offset = Math.Clamp(r.Offset ?? 0, 0, t.Size); t.AttemptId = Guid.NewGuid(); t.AttemptNumber++; t.Delivered = false; }
                else if (t.State == TransferState.Failed) t.Delivered = false;
                t.State = TransferState.Started; t.ErrorCode = null;
            }
            store.Deliver(t);
            lock (store.Gate) return t.Response();
        });
        api.MapPost("/transfers/{id:guid}/pause", (HttpContext c, Guid id) => { var t = store.Transfer(store.Me(c), id); lock (store.Gate) if (!t.Finished) t.State = TransferState.Paused; });
        api.MapDelete("/transfers/{id:guid}", (HttpContext c, Guid id) =>
        {
            var t = store.Transfer(store.Me(c), id);
            lock (store.Gate) { if (t.Finished) return; t.State = TransferState.Failed; t.ErrorCode = "Cancelled"; }
            store.Notify(t);
        });
        // The sender's bytes: the owner's for a download, the requester's for an upload, each for the current attempt.
        api.MapPost("/transfers/{id:guid}/content", (HttpContext c, Guid id, Guid attempt, [FromBody] byte[] data) =>
        {
            var me = store.Me(c); var t = store.Transfer(me, id);
            lock (store.Gate)
            {
                if (me.Id != (t.Operation == TransferOperation.Download ? t.OwnerId : t.RequesterId) || attempt != t.AttemptId) throw new ApiFailure("TransferAttemptEnded", 409);
                if (t.State is not (TransferState.Started or TransferState.Running)) throw new ApiFailure(t.State == TransferState.Paused ? "TransferPaused" : "TransferEnded", 409);
                if (t.Operation == TransferOperation.Upload && t.Data.Length + data.Length > t.Size) throw new ApiFailure("FileSizeMismatch");
                if (t.Operation == TransferOperation.Download && t.Offset + t.Data.Length - t.Fetched >= 1 << 19) throw new ApiFailure("RelayFull", 409);
                t.Data.Write(data); t.State = TransferState.Running;
            }
            store.Deliver(t); store.Notify(t);
        });
        api.MapGet("/transfers/{id:guid}/content", (HttpContext c, Guid id, long offset) =>
        {
            var t = store.Transfer(store.Me(c), id);
            lock (store.Gate)
            {
                var start = (int)Math.Clamp(offset - t.Offset, 0, t.Data.Length);
                var data = t.Data.GetBuffer().AsSpan(start, (int)Math.Min(t.Data.Length - start, 1 << 18)).ToArray();
                t.Fetched = Math.Max(t.Fetched, t.Offset + start + data.Length);
                return data;
            }
        });
        // The owner's word on the attempt: the whole file's hash, or the failure's code. An upload's owner takes the bytes here even while it is paused.
        api.MapPost("/transfers/{id:guid}/receipt", (HttpContext c, Guid id, TransferReceipt r) =>
        {
            var me = store.Me(c); var t = store.Transfer(me, id);
            lock (store.Gate)
            {
                if (me.Id != t.OwnerId || r.AttemptId != t.AttemptId || t.Finished || t.State == TransferState.Paused && t.Operation == TransferOperation.Download) return;
                t.State = r.Success ? TransferState.Succeeded : TransferState.Failed; t.ErrorCode = r.ErrorCode;
                if (r.Success && t.Operation == TransferOperation.Download) { t.Size = t.Offset + t.Data.Length; t.Sha256 = r.Sha256; }
                // A deleted path leaves the catalogue; an uploaded file joins it when the owner publishes it.
                if (r.Success && t.Operation == TransferOperation.Delete && store.Projects.TryGetValue(t.ShareId, out var p)) p.Entries = [.. p.Entries.Where(e => !Store.Excluded(e.RelativePath, [t.RelativePath]))];
            }
            if (r.Success && t.Operation == TransferOperation.Delete) store.ProjectChanged(t.ShareId);
            store.Notify(t);
        });

        // Search, blocked users, chat, account workspace
        api.MapGet("/users/by-name", (HttpContext c, string? name) => { store.Me(c); return store.ByName(name) is { } u ? new ResolvedUser(u.Id, u.Name) : throw new ApiFailure("UserNotFound", 404); });
        api.MapGet("/blacklist", (HttpContext c) =>
        {
            var me = store.Me(c);
            lock (store.Gate) return store.Blocks.Where(b => b.Key.Blocker == me.Id && store.ById(b.Key.Blocked) is not null).Select(b => new BlockedUser(b.Key.Blocked, store.ById(b.Key.Blocked)!.Name, b.Value)).ToList();
        });
        api.MapPost("/blacklist/{id}", (HttpContext c, string id) => { var me = store.Me(c); if (store.ById(id) is null) throw new ApiFailure("UserNotFound", 404); lock (store.Gate) store.Blocks.TryAdd((me.Id, id), DateTime.UtcNow); });
        api.MapDelete("/blacklist/{id}", (HttpContext c, string id) => { var me = store.Me(c); lock (store.Gate) store.Blocks.Remove((me.Id, id)); });
        api.MapGet("/chat", (HttpContext c) =>
        {
            var me = store.Me(c);
            lock (store.Gate)
                return store.Messages.Where(m => m.SenderId == me.Id || m.RecipientId == me.Id).GroupBy(m => m.SenderId == me.Id ? m.RecipientId : m.SenderId)
                    .Where(g => store.ById(g.Key) is not null).Select(g => new ChatConversation(store.ChatUser(store.ById(g.Key)!), g.Last())).OrderByDescending(v => v.LastMessage.SentAtUtc).ToList();
        });
        api.MapGet("/chat/users", (HttpContext c, string? name, int page) =>
        {
            var me = store.Me(c);
            lock (store.Gate)
            {
                var found = store.Users.Values.Where(u => u != me && u.Name.Contains(name ?? "", StringComparison.OrdinalIgnoreCase)).OrderBy(u => u.Name).ToList();
                return new ChatUserPage(found.Skip((page - 1) * ChatProtocol.PageSize).Take(ChatProtocol.PageSize).Select(store.ChatUser).ToList(), found.Count, page);
            }
        });
        api.MapGet("/chat/{id}", async (HttpContext c, string id, DateTimeOffset? before) =>
        {
            var me = store.Me(c);
            List<ChatMessageInfo> all, delivered = [];
            lock (store.Gate)
            {
                for (var i = 0; i < store.Messages.Count; i++)
                    if (store.Messages[i] is { Delivery: ChatDeliveryState.Pending } m && m.SenderId == id && m.RecipientId == me.Id) delivered.Add(store.Messages[i] = m with { Delivery = ChatDeliveryState.Delivered });
                all = store.Messages.Where(m => (m.SenderId == me.Id && m.RecipientId == id || m.SenderId == id && m.RecipientId == me.Id) && m.SentAtUtc < (before?.UtcDateTime ?? DateTime.MaxValue)).ToList();
            }
            foreach (var m in delivered) await store.ToUser(id).SendCoreAsync(ChatProtocol.Receive, [m]);
            return new ChatHistory(all.TakeLast(ChatProtocol.PageSize).ToList(), all.Count > ChatProtocol.PageSize);
        });
        api.MapPost("/chat", async (HttpContext c, SendChatMessage r) =>
        {
            var me = store.Me(c);
            if (store.ById(r.RecipientId) is not { } to) throw new ApiFailure("UserNotFound", 404);
            ChatMessageInfo message;
            lock (store.Gate)
            {
                if (store.Blocks.ContainsKey((to.Id, me.Id))) throw new ApiFailure("ChatBlocked", 403);
                store.Messages.Add(message = new(r.Id, me.Id, to.Id, r.Text, DateTime.UtcNow) { Delivery = store.IsOnline(to.Id) ? ChatDeliveryState.Delivered : ChatDeliveryState.Pending });
            }
            await store.ToUser(to.Id).SendCoreAsync(ChatProtocol.Receive, [message]);
            return message;
        });
        api.MapGet("/search", (HttpContext c, string? owner, string? pattern, int page) =>
        {
            var me = store.Me(c);
            lock (store.Gate)
            {
                var hits = store.Projects.Values.Where(p => p.OwnerId != me.Id && p.Settings.IsEnabled && p.PasswordHash is null && store.Summary(p, me).Permissions.HasFlag(SharePermission.List)
                        && (store.ById(p.OwnerId)?.Name ?? "").Contains(owner ?? "", StringComparison.OrdinalIgnoreCase))
                    .SelectMany(p => { var project = store.Summary(p, me); return p.Entries.Where(e => Store.Matches(e.RelativePath.Split('/')[^1], pattern)).Select(e => new FileSearchHit(project, e)); })
                    .OrderBy(h => h.Project.OwnerName).ThenBy(h => h.Project.Name).ThenBy(h => h.Entry.RelativePath).ToList();
                page = Math.Clamp(page, 1, Math.Max(1, (hits.Count + 49) / 50));
                return new FileSearchPage(page, 50, hits.Count, hits.Skip((page - 1) * 50).Take(50).ToList());
            }
        });
        api.MapGet("/account/workspace", (HttpContext c, int page) =>
        {
            var me = store.Me(c);
            lock (store.Gate)
            {
                var mine = store.Transfers.Values.Where(t => t.RequesterId == me.Id || t.OwnerId == me.Id).OrderByDescending(t => t.StartedAtUtc).ToList();
                var projects = store.Projects.Values.Where(p => p.OwnerId == me.Id).OrderBy(p => p.Settings.Name).Select(p => new AccountProject(store.View(p), me.Devices.GetValueOrDefault(p.Settings.DeviceId)?.Name ?? "",
                    store.IsOnline(p.Settings.DeviceId), p.Entries.Count(e => !e.IsDirectory), p.Entries.Sum(e => e.Size), mine.Count(t => t.ShareId == p.Id && !t.Finished))).ToList();
                var active = mine.Where(t => !t.Finished).Select(Store.Row).ToList();
                var history = mine.Where(t => t.Finished && t.StartedAtUtc > DateTime.UtcNow.AddMonths(-6)).Select(Store.Row).ToList();
                // Commands: what waits at the coordinator for one of this account's devices to connect.
                var commands = mine.Where(t => t.OwnerId == me.Id && !t.Delivered && !t.Finished && !store.IsOnline(t.DeviceId)).Select(t => new AccountCommand(t.Id, t.Operation.ToString(), t.RelativePath, t.State.ToString(), t.ErrorCode!)).ToList();
                var pages = Math.Max(1, new[] { projects.Count, active.Count, history.Count, commands.Count }.Max(n => (n + Store.WorkspacePage - 1) / Store.WorkspacePage));
                page = Math.Clamp(page, 1, pages);
                List<T> Slice<T>(List<T> all) => all.Skip((page - 1) * Store.WorkspacePage).Take(Store.WorkspacePage).ToList();
                return new AccountWorkspace(Slice(projects), Slice(active), Slice(history), Slice(commands), page, pages);
            }
        });
        api.MapGet("/account/projects/{id:guid}/files", (HttpContext c, Guid id, int page) =>
        {
            var p = store.Owned(store.Me(c), id);
            lock (store.Gate)
            {
                var pages = Math.Max(1, (p.Entries.Count + 99) / 100);
                page = Math.Clamp(page, 1, pages);
                return new AccountFiles(p.Entries.Skip((page - 1) * 100).Take(100).ToList(), page, pages);
            }
        });

        // Release feed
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
        return app;
    }
}
