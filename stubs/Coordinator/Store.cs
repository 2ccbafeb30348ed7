// Part of the coordinator stand-in (see Program.cs): accounts, sessions, devices and hub connections, and the hub itself.
using System.Security.Cryptography;
using Bravebex.Contracts;
using Microsoft.AspNetCore.SignalR;

namespace Bravebex.Coordinator;

/// <summary>A refusal that the error handler turns into an <see cref="ApiError"/> with this status.</summary>
public sealed class ApiFailure(string code, int status = 400) : Exception(code) { public int Status => status; }

public sealed class Device { public Guid Id; public string Name = ""; public DateTime LastSeenAtUtc; }

public sealed class User
{
    public string Id = Guid.NewGuid().ToString("N"), Name = "";
    public byte[] Salt = RandomNumberGenerator.GetBytes(16), PasswordHash = [];
    public DateTime CreatedAtUtc = DateTime.UtcNow;
    public UserPresence Presence;
    public readonly Dictionary<Guid, Device> Devices = [];
    public void SetPassword(string password) => PasswordHash = Rfc2898DeriveBytes.Pbkdf2(password, Salt, 10000, HashAlgorithmName.SHA256, 32);
    public bool PasswordMatches(string password) => CryptographicOperations.FixedTimeEquals(PasswordHash, Rfc2898DeriveBytes.Pbkdf2(password, Salt, 10000, HashAlgorithmName.SHA256, 32));
}

/// <summary>Everything the stand-in knows, in memory; every change happens under <see cref="Gate"/>.</summary>
public sealed partial class Store(IHubContext<CoordinatorHub> hub)
{
    public readonly object Gate = new();
    public readonly Guid ClusterId = Guid.NewGuid(), NodeId = Guid.NewGuid();
    public readonly Dictionary<string, User> Users = [];
    public readonly Dictionary<string, string> Sessions = [];
    public readonly Dictionary<string, (string UserId, Guid DeviceId)> Connections = [];
    public IHubContext<CoordinatorHub> Hub => hub;
    long clock;

    public ReplicaStamp Stamp() => new(Interlocked.Increment(ref clock), NodeId);
    public User? Session(string? token) { lock (Gate) return token is not null && Sessions.TryGetValue(token, out var id) && Users.TryGetValue(id, out var user) ? user : null; }
    public User Me(HttpContext context) => Session(context.Request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h[7..] : null) ?? throw new ApiFailure("Unauthorized", 401);
    public User? ByName(string? name) { lock (Gate) return Users.Values.FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase)); }
    public User? ById(string? id) { lock (Gate) return id is not null && Users.TryGetValue(id, out var user) ? user : null; }
    public bool IsOnline(string userId) { lock (Gate) return Connections.Values.Any(c => c.UserId == userId); }
    public bool IsOnline(Guid deviceId) { lock (Gate) return Connections.Values.Any(c => c.DeviceId == deviceId); }
    /// <summary>What other users see: a user with no connected device is offline.</summary>
    public UserPresence PresenceOf(User user) => IsOnline(user.Id) ? user.Presence : UserPresence.Offline;
    public string Issue(User user) { var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)); lock (Gate) Sessions[token] = user.Id; return token; }
    public IClientProxy ToUser(string userId) { lock (Gate) return hub.Clients.Clients(Connections.Where(c => c.Value.UserId == userId).Select(c => c.Key).ToList()); }

    public void Connected(string connectionId, User user, Guid deviceId, string deviceName)
    {
        lock (Gate)
        {
            Connections[connectionId] = (user.Id, deviceId);
            if (!user.Devices.TryGetValue(deviceId, out var device)) user.Devices[deviceId] = device = new() { Id = deviceId };
            device.Name = deviceName; device.LastSeenAtUtc = DateTime.UtcNow;
        }
        OnDeviceConnected(user, deviceId);
    }
    public void Disconnected(string connectionId) { lock (Gate) if (Connections.Remove(connectionId, out var c) && ById(c.UserId)?.Devices.GetValueOrDefault(c.DeviceId) is { } device) device.LastSeenAtUtc = DateTime.UtcNow; }
    /// <summary>Runs after a device connects, so that work kept for it can be handed on.</summary>
    partial void OnDeviceConnected(User user, Guid deviceId);
}

/// <summary>The client hub: a connection names its device and signs in with the session's bearer token.</summary>
public sealed class CoordinatorHub(Store store) : Hub
{
    public override Task OnConnectedAsync()
    {
        var http = Context.GetHttpContext()!;
        var token = http.Request.Query["access_token"].ToString() is { Length: > 0 } q ? q : http.Request.Headers.Authorization.ToString().Replace("Bearer ", "");
        if (store.Session(token) is not { } user || !Guid.TryParse(http.Request.Query["device"], out var device)) { Context.Abort(); return Task.CompletedTask; }
        store.Connected(Context.ConnectionId, user, device, http.Request.Query["name"].ToString());
        return base.OnConnectedAsync();
    }
    public override Task OnDisconnectedAsync(Exception? exception) { store.Disconnected(Context.ConnectionId); return base.OnDisconnectedAsync(exception); }
}
