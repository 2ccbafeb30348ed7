// Part of the coordinator stand-in (see Program.cs): relayed transfers with the bytes of their current attempt, and their delivery to the owner's device.
using Bravebex.Contracts;
using Microsoft.AspNetCore.SignalR;

namespace Bravebex.Coordinator;

/// <summary>
/// One transfer relayed between a requester and the owner of a project, with the bytes of its
/// current attempt: a download's from <see cref="Offset"/> on, an upload's whole file.
/// </summary>
public sealed class Transfer
{
    public Guid Id = Guid.NewGuid(), ShareId, DeviceId, AttemptId = Guid.NewGuid();
    public string OwnerId = "", RequesterId = "", RelativePath = "";
    public string? ErrorCode, Sha256;
    public TransferOperation Operation;
    public TransferState State;
    /// <summary>Fetched: how far the receiver has read, which bounds what the relay holds ahead of it.</summary>
    public long Size, Offset, Fetched, AttemptNumber = 1;
    public bool Delivered;
    public DateTime StartedAtUtc = DateTime.UtcNow;
    public readonly MemoryStream Data = new();
    public bool Finished => State is TransferState.Succeeded or TransferState.Failed;
    public TransferResponse Response() => new(Id, State, Size, Offset + Data.Length, ErrorCode, StartedAtUtc.AddDays(1))
    { AttemptId = AttemptId, AttemptNumber = AttemptNumber, Offset = Offset, ConfirmedOffset = Offset + Data.Length, Sha256 = Sha256 };
    public TransferCommand Command() => new(Id, ShareId, DeviceId, Operation, RelativePath, Size, RequesterId, StartedAtUtc.AddDays(1))
    { AttemptId = AttemptId, AttemptNumber = AttemptNumber, Offset = Offset, Sha256 = Sha256 };
}

public sealed partial class Store
{
    public readonly Dictionary<Guid, Transfer> Transfers = [];

    /// <summary>A published project as another user sees it: List comes with Download or Delete.</summary>
    public ShareSummary Summary(Project p, User me)
    {
        lock (Gate)
        {
            var allowed = Allowed(p, me); var owner = ById(p.OwnerId);
            return new(p.Id, p.Settings.Name, true, p.OwnerId, p.Settings.DeviceId, IsOnline(p.Settings.DeviceId), p.PasswordHash is not null,
                allowed | ((allowed & (SharePermission.Download | SharePermission.Delete)) != 0 ? SharePermission.List : SharePermission.None))
            { OwnerName = owner?.Name ?? "", Presence = owner is null ? UserPresence.Offline : PresenceOf(owner) };
        }
    }

    /// <summary>The project, when this user sees it, gave its password and may do <paramref name="need"/>; refused otherwise.</summary>
    public Project Access(User me, Guid id, string? password, SharePermission need)
    {
        lock (Gate)
        {
            if (!Projects.TryGetValue(id, out var p) || !Visible(p, me)) throw new ApiFailure("ProjectNotFound", 404);
            if (!PasswordOk(p, me, password)) throw new ApiFailure(password is { Length: > 0 } ? "WrongProjectPassword" : "ProjectPasswordRequired", 403);
            return (Allowed(p, me) & need) == need ? p : throw new ApiFailure("PermissionDenied", 403);
        }
    }

    /// <summary>A transfer that this user takes part in, as requester or owner.</summary>
    public Transfer Transfer(User me, Guid id) { lock (Gate) return Transfers.GetValueOrDefault(id) is { } t && (t.RequesterId == me.Id || t.OwnerId == me.Id) ? t : throw new ApiFailure("TransferNotFound", 404); }

    /// <summary>
    /// Hands the command to the owner's device while the owner is signed in there and the bytes it
    /// needs are here (an upload waits for the whole file); otherwise it waits for <see cref="OnDeviceConnected"/>.
    /// </summary>
    public void Deliver(Transfer t)
    {
        List<string> to;
        lock (Gate)
        {
            to = [.. Connections.Where(c => c.Value == (t.OwnerId, t.DeviceId)).Select(c => c.Key)];
            if (to.Count == 0 || t.Delivered || t.Finished || t.State == TransferState.Paused || t.Operation == TransferOperation.Upload && t.Data.Length < t.Size) return;
            t.Delivered = true;
        }
        _ = Hub.Clients.Clients(to).SendAsync(Protocol.TransferRequested, t.Command());
    }

    /// <summary>Tells the requester how the transfer stands.</summary>
    public void Notify(Transfer t) => _ = ToUser(t.RequesterId).SendAsync(t.Finished ? Protocol.TransferFinished : Protocol.TransferChanged, t.Response());

    partial void OnDeviceConnected(User user, Guid deviceId)
    {
        List<Transfer> waiting;
        lock (Gate) waiting = Transfers.Values.Where(t => t.DeviceId == deviceId && !t.Delivered).ToList();
        foreach (var t in waiting) Deliver(t);
    }
}
