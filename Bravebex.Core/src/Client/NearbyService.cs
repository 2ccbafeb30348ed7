/*
 * Lets devices on one network pair and then send each other files and clipboard text directly over
 * TCP. One device makes an invitation holding its host, port and a one-time secret; the other
 * parses it, makes a random key and sends it with the secret, and both sides then store each other
 * as trusted peers with that key. Every later request must name a saved peer's id together with
 * its key. The service keeps settings, invitation secrets and the transfer list in memory, guards
 * changes with one lock and calls the save callback after each settings change.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace Qs.Client;

// Saved with the client state: this device's id and port, the receive folder and the trusted peers.
public sealed class NearbySettings
{
    /// <summary>
    /// Sent as From in every request; the receiving side looks its peers up by this id.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Zero means no port saved yet; the service then takes any free port and writes it back here.
    /// </summary>
    public int Port { get; set; }
    public string ReceiveDirectory { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    public List<NearbyPeer> Peers { get; set; } = [];
}

// Key is the secret both sides keep from pairing; every later request carries it.
public sealed class NearbyPeer
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string Key { get; set; } = "";
    /// <summary>
    /// Checked on the receiving side for the sender; it starts false, so clipboard texts from a
    /// newly paired peer are refused until it is turned on.
    /// </summary>
    public bool ClipboardEnabled { get; set; }
}

/// <summary>
/// One entry per file sent or received; Progress grows by the bytes copied and Status holds a text
/// key.
/// </summary>
public sealed class NearbyTransfer
{
    public int Id { get; init; }
    public string PeerName { get; init; } = "";
    public string FileName { get; init; } = "";
    public long Size { get; init; }
    public long Progress { get; set; }
    /// <summary>
    /// Moves to NearbyCompleted or NearbyFailed; a failed transfer also gets ErrorCode.
    /// </summary>
    public string Status { get; set; } = "NearbyInProgress";
    public string? ErrorCode { get; set; }
}

public sealed record NearbyFileOffer(string PeerName, string FileName, long Size);

public sealed record NearbyInvitation(string Host, int Port, string Secret)
{
    const string Scheme = "bravebex-nearby";
    public string ToUri() => $"{Scheme}://{Host}:{Port}/{Secret}";
    public static NearbyInvitation Parse(string code) => Uri.TryCreate(code, UriKind.Absolute, out var uri) && uri.Scheme == Scheme && uri.Port > 0 && uri.AbsolutePath.Length > 1
        ? new(uri.Host, uri.Port, uri.AbsolutePath[1..]) : throw new ClientException("NearbyInvalidCode");
}

public static class NearbyAddresses
{
    /// <summary>
    /// IPv4 unicast addresses of interfaces that are up and not loopback, with duplicates removed.
    /// </summary>
    public static string[] LocalHosts() => NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .SelectMany(n => n.GetIPProperties().UnicastAddresses).Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Select(a => a.Address.ToString()).Distinct().ToArray();
}

// One request per TCP connection, in frames of a 4-byte length and a JSON message; a file's bytes
// follow its accepted offer. A reply with Error refuses the request.
sealed record NearbyMessage(string Kind, Guid From = default, string? Key = null, string? Name = null, string? Secret = null, string? Text = null, string? Error = null, int Port = 0, long Size = 0);

// Listens from construction until StopAsync. Pairing answers a one-time secret from an invitation;
// files and clipboard texts are taken only from trusted peers with their key.
public sealed class NearbyService
{
    readonly string name; readonly Action save; readonly TcpListener listener; readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Secrets live only in memory, so an invitation made before a restart is refused; gate guards
    /// secrets, transfers and settings changes.
    /// </summary>
    readonly HashSet<string> secrets = []; readonly List<NearbyTransfer> transfers = []; readonly Lock gate = new(); readonly Task loop;

    public NearbyService(NearbySettings settings, string name, Action save)
    {
        Settings = settings; this.name = name; this.save = save;
        // The saved port is reused so that peers find this device again; when it is taken, any free port.
        try { listener = new(IPAddress.Any, settings.Port); listener.Start(); }
        catch (SocketException) when (settings.Port != 0) { listener = new(IPAddress.Any, 0); listener.Start(); }
        // For example a saved port of 0, or one already taken, leads the system to pick one; that
        // port is stored and saved so the next start tries it first.
        if (settings.Port != Port) { settings.Port = Port; save(); }
        loop = ListenAsync();
    }

    public NearbySettings Settings { get; }
    /// <summary>
    /// Read from the bound endpoint, so it reflects a port the system picked.
    /// </summary>
    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
    /// <summary>
    /// Asked once per incoming offer; when it is null or answers false the offer is refused.
    /// </summary>
    public Func<NearbyFileOffer, CancellationToken, Task<bool>>? AcceptFile { get; set; }
    public Func<string, CancellationToken, Task>? ReceiveClipboard { get; set; }
    public NearbyTransfer[] Transfers { get { lock (gate) return [.. transfers]; } }

    /// <summary>
    /// Cancelling stop ends the accept loop and also cancels reads and writes on connections still
    /// being served, since they share its token.
    /// </summary>
    public async Task StopAsync() { stop.Cancel(); await loop; listener.Stop(); }

    public NearbyInvitation CreateInvitation(string host)
    {
        // Sixteen random bytes give a 32-character hex secret, which stays valid until one pairing
        // request names it.
        var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        lock (gate) secrets.Add(secret);
        return new(host, Port, secret);
    }

    public async Task PairAsync(string code, CancellationToken ct)
    {
        // The joining side makes the 32-byte key (64 hex characters), so both sides hold it once
        // the pair request is answered.
        var invitation = NearbyInvitation.Parse(code); var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        using var client = await ConnectAsync(invitation.Host, invitation.Port, ct); var stream = client.GetStream();
        // This device's listening port is sent because the inviter records the connecting address
        // as host but cannot see which port to call back on.
        await WriteAsync(stream, new("pair", Settings.Id, key, name, invitation.Secret, Port: Port), ct);
        var answer = await ReplyAsync(stream, ct);
        // The peer is stored with the id and name from the answer and with the invitation's host
        // and port.
        Trust(new() { Id = answer.From, Name = answer.Name ?? "", Host = invitation.Host, Port = invitation.Port, Key = key });
    }

    public Task SetReceiveDirectoryAsync(string path) { lock (gate) { Settings.ReceiveDirectory = path; save(); } return Task.CompletedTask; }
    /// <summary>
    /// An unknown peer id throws NearbyUnknownPeer before anything changes.
    /// </summary>
    public Task SetClipboardEnabledAsync(Guid peer, bool enabled) { lock (gate) { Peer(peer).ClipboardEnabled = enabled; save(); } return Task.CompletedTask; }
    // The list is replaced, never changed in place, so readers on other threads see a whole list.
    public Task RemovePeerAsync(Guid peer) { lock (gate) { Settings.Peers = [.. Settings.Peers.Where(p => p.Id != peer)]; save(); } return Task.CompletedTask; }

    public async Task SendClipboardAsync(Guid peer, string text, CancellationToken ct)
    {
        var target = Peer(peer);
        using var client = await ConnectAsync(target.Host, target.Port, ct); var stream = client.GetStream();
        await WriteAsync(stream, new("clipboard", Settings.Id, target.Key, Text: text), ct);
        // Awaiting the reply turns a refusal on the other side into a ClientException carrying its
        // code.
        await ReplyAsync(stream, ct);
    }

    public async Task SendFileAsync(Guid peer, string path, CancellationToken ct)
    {
        // The transfer is tracked before connecting, so a peer that can't be reached also shows up
        // as a failed transfer.
        var target = Peer(peer); var file = new FileInfo(path); var transfer = Track(target.Name, file.Name, file.Length);
        try
        {
            using var client = await ConnectAsync(target.Host, target.Port, ct); var stream = client.GetStream();
            await WriteAsync(stream, new("file", Settings.Id, target.Key, file.Name, Size: file.Length), ct);
            // The receiver answers only after its AcceptFile decision, which may wait on the user;
            // a rejection throws here.
            await ReplyAsync(stream, ct);
            // Exactly the length measured at the offer is sent; a file that shrank meanwhile ends
            // the copy with EndOfStreamException.
            await using (var source = file.OpenRead()) await CopyAsync(source, stream, file.Length, transfer, ct);
            // The last reply comes after the receiver has written every byte, so Completed means
            // the file is complete on the other side.
            await ReplyAsync(stream, ct); transfer.Status = "NearbyCompleted";
        }
        catch (Exception e) { transfer.Status = "NearbyFailed"; transfer.ErrorCode = ClientEngine.Code(e); throw; }
    }

    NearbyPeer Peer(Guid id) => Settings.Peers.FirstOrDefault(p => p.Id == id) ?? throw new ClientException("NearbyUnknownPeer");

    /// <summary>
    /// Any peer with the same id is replaced, so pairing again updates its host, port and key.
    /// </summary>
    void Trust(NearbyPeer peer) { lock (gate) { Settings.Peers = [.. Settings.Peers.Where(p => p.Id != peer.Id), peer]; save(); } }

    NearbyTransfer Track(string peer, string file, long size)
    {
        // The list only grows, so ids count up from 1 and follow its length.
        lock (gate) { var transfer = new NearbyTransfer { Id = transfers.Count + 1, PeerName = peer, FileName = file, Size = size }; transfers.Add(transfer); return transfer; }
    }

    async Task ListenAsync()
    {
        // Each connection is served without awaiting it, so a slow peer does not hold up the next
        // accept; cancelling stop ends the loop.
        try { while (true) _ = ServeAsync(await listener.AcceptTcpClientAsync(stop.Token)); }
        catch (OperationCanceledException) { }
    }

    async Task ServeAsync(TcpClient client)
    {
        using var _ = client; var stream = client.GetStream(); var ct = stop.Token; NearbyTransfer? transfer = null; string? partialFile = null;
        try
        {
            var request = await ReadAsync(stream, ct);
            if (request.Kind == "pair")
            {
                // Remove both checks and consumes the secret, so an invitation is used by one
                // request at most, even when that request is refused for an empty key.
                bool known; lock (gate) known = secrets.Remove(request.Secret ?? "");
                if (!known || request.Key is not { Length: > 0 }) throw new ClientException("NearbyPairingRefused");
                // Host is the address this connection came from; Port is the pairing side's
                // listening port from the request, not the connection's source port.
                Trust(new() { Id = request.From, Name = request.Name ?? "", Host = ((IPEndPoint)client.Client.RemoteEndPoint!).Address.ToString(), Port = request.Port, Key = request.Key });
                await WriteAsync(stream, new("ok", Settings.Id, Name: name), ct); return;
            }
            // Both the id and the key must match the same saved peer.
            var peer = Settings.Peers.FirstOrDefault(p => p.Id == request.From && p.Key == request.Key) ?? throw new ClientException("NearbyNotTrusted");
            if (request.Kind == "clipboard")
            {
                // Refused when this device has clipboard turned off for that peer or no handler is
                // set.
                if (!peer.ClipboardEnabled || ReceiveClipboard is not { } receive) throw new ClientException("NearbyClipboardOff");
                await receive(request.Text ?? "", ct);
            }
            else
            {
                // Only the name part of the offered file name is kept, and an existing file is never overwritten.
                var fileName = Path.GetFileName(request.Name ?? ""); transfer = Track(peer.Name, fileName, request.Size);
                // Any kind other than pair and clipboard is handled as a file offer, and a refused
                // offer still appears in Transfers as failed.
                if (fileName.Length == 0 || AcceptFile is not { } accept || !await accept(new(peer.Name, fileName, request.Size), ct)) throw new ClientException("NearbyRejected");
                var directory = Settings.ReceiveDirectory; Directory.CreateDirectory(directory); var target = Path.Combine(directory, fileName);
                // When "a.txt" exists the next names tried are "a (1).txt", then "a (2).txt",
                // until one is free.
                for (var i = 1; File.Exists(target); i++) target = Path.Combine(directory, $"{Path.GetFileNameWithoutExtension(fileName)} ({i}){Path.GetExtension(fileName)}");
                // The ok goes out only after the file is open, and the sender then streams exactly
                // request.Size bytes into it.
                await using (var file = new FileStream(partialFile = target, FileMode.CreateNew)) { await WriteAsync(stream, new("ok"), ct); await CopyAsync(stream, file, request.Size, transfer, ct); }
                // The path is cleared once the file is closed, so a failure while sending the
                // final reply leaves the received file in place.
                partialFile = null; transfer.Status = "NearbyCompleted";
            }
            // This final ok completes the sender's last ReplyAsync for both clipboard texts and
            // files.
            await WriteAsync(stream, new("ok"), ct);
        }
        catch (Exception e)
        {
            // A partly written file is removed; the sender learns the reason when the connection still stands.
            if (partialFile is not null) File.Delete(partialFile);
            if (transfer is not null) { transfer.Status = "NearbyFailed"; transfer.ErrorCode = ClientEngine.Code(e); }
            // The error reply is sent on a best-effort basis; if the connection is gone, the write
            // failure is ignored.
            try { await WriteAsync(stream, new("error", Error: ClientEngine.Code(e)), ct); } catch { }
        }
    }

    /// <summary>
    /// Each read asks for no more than the bytes still due, so nothing past size is taken from the
    /// stream; for a size of 100000 it reads 81920 and then 18080.
    /// </summary>
    static async Task CopyAsync(Stream from, Stream to, long size, NearbyTransfer transfer, CancellationToken ct)
    {
        var buffer = new byte[81920]; var read = 0;
        for (var left = size; left > 0; left -= read)
        {
            read = await from.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, left)), ct);
            if (read == 0) throw new EndOfStreamException();
            await to.WriteAsync(buffer.AsMemory(0, read), ct); transfer.Progress += read;
        }
    }

    // A peer that can't be reached is reported as such, not as a coordinator failure.
    static async Task<TcpClient> ConnectAsync(string host, int port, CancellationToken ct)
    {
        var client = new TcpClient();
        // A socket failure becomes NearbyPeerUnavailable, and the client is disposed so it is not
        // left open.
        try { await client.ConnectAsync(host, port, ct); return client; }
        catch (SocketException) { client.Dispose(); throw new ClientException("NearbyPeerUnavailable"); }
    }

    static async Task WriteAsync(Stream stream, NearbyMessage message, CancellationToken ct)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(message);
        // The length prefix uses BitConverter, in this machine's byte order, and ReadAsync decodes
        // it the same way.
        await stream.WriteAsync(BitConverter.GetBytes(body.Length), ct); await stream.WriteAsync(body, ct);
    }

    static async Task<NearbyMessage> ReadAsync(Stream stream, CancellationToken ct)
    {
        var length = new byte[4]; await stream.ReadExactlyAsync(length, ct);
        // The body buffer is sized from the prefix, and ReadExactlyAsync throws if the stream ends
        // early.
        var body = new byte[BitConverter.ToInt32(length)]; await stream.ReadExactlyAsync(body, ct);
        return JsonSerializer.Deserialize<NearbyMessage>(body)!;
    }

    /// <summary>
    /// A reply carrying Error is thrown as a ClientException with that code.
    /// </summary>
    static async Task<NearbyMessage> ReplyAsync(Stream stream, CancellationToken ct) { var reply = await ReadAsync(stream, ct); return reply.Error is null ? reply : throw new ClientException(reply.Error); }
}
