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
        // == end issue 4

        // == issue 5: others' projects, transfers through the relay
        // == end issue 5

        // == issue 6: search, subscriptions, chat, account workspace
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
        // == end issue 6

        // == issue 8: release feed
        // == end issue 8
        return app;
    }
}
