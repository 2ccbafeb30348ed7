/*
 * Keeps the client's saved state and its session with a coordinator. Sign-in, registration and
 * account calls go through SendAsync, which adds the bearer token and turns error answers into
 * ClientException codes. A successful sign-in saves the token, then ConnectAsync opens the hub
 * connection, guarded by a semaphore, and CatchUpAsync pulls in what changed while the device was
 * away. The cluster directory from /api/cluster names the current node and its mirrors, and on a
 * coordinator change it decides whether the session survives. State changes are saved through the
 * store under its lock and announced through Changed.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Bravebex.Contracts;
using Microsoft.AspNetCore.SignalR.Client;

namespace Qs.Client;

/// <summary>
/// The client: its saved state, the account and session on the coordinator, the REST calls and the
/// hub connection. The parts for each job stand in the other ClientEngine.*.cs files.
/// </summary>
public sealed partial class ClientEngine : IAsyncDisposable
{
    readonly StateStore store;
    /// <summary>
    /// A timeout here surfaces as a TaskCanceledException wrapping a TimeoutException, which Code
    /// reports as CoordinatorUnavailable rather than Cancelled.
    /// </summary>
    readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(100) };
    /// <summary>
    /// One slot, so only one ConnectAsync builds a hub at a time; a caller that waits finds hub
    /// already set and returns.
    /// </summary>
    readonly SemaphoreSlim connecting = new(1, 1);
    /// <summary>
    /// Set only after StartAsync succeeds; cleared by DisconnectAsync or by this connection's
    /// Closed handler.
    /// </summary>
    HubConnection? hub;
    INetworkStatus? network;
    /// <summary>
    /// True only once the coordinator has accepted the token in this run, through sign-in or the
    /// profile check; a saved token alone leaves it false.
    /// </summary>
    bool authenticated;
    /// <summary>
    /// Null until a directory is fetched; ChangeCoordinatorAsync uses that to tell a first choice
    /// of cluster from a switch.
    /// </summary>
    ClusterDirectory? cluster;

    /// <summary>
    /// State is loaded once and has no setter, so every change mutates this object and is then
    /// saved.
    /// </summary>
    public ClientEngine(StateStore store) { this.store = store; State = store.Load(); }

    public ClientState State { get; }
    public string DataDirectory => store.Directory;
    public event Action? Changed;
    public event Action? ProjectsChanged;
    public string? LastError { get; private set; }
    public bool HasSavedSession => State.Token is not null;
    /// <summary>A session that this run has checked with the coordinator.</summary>
    public bool IsAuthenticated => authenticated && State.Token is not null;
    public bool IsSignedIn => State.Token is not null;
    public bool IsConnected => hub?.State == HubConnectionState.Connected;
    public UserPresence Presence => State.Presence;
    public string CoordinatorUrl => State.ServerUrl;
    /// <summary>
    /// Falls back to the URL when no directory is known or the current node id is not in its list.
    /// </summary>
    public string CoordinatorName => cluster?.Nodes.FirstOrDefault(n => n.Id == cluster.CurrentNodeId)?.Name ?? CoordinatorUrl;
    /// <summary>
    /// Example: current node plus two others, one available and one not, gives 1.
    /// </summary>
    public int ConnectedMirrors => cluster?.Nodes.Count(n => n.Available && n.Id != cluster.CurrentNodeId) ?? 0;
    public INetworkStatus? NetworkStatus
    {
        get => network;
        // Detaches the old source before attaching the new one, so NetworkChanged is never wired
        // twice; null just detaches.
        set { if (network is not null) network.Changed -= NetworkChanged; network = value; if (value is not null) value.Changed += NetworkChanged; }
    }

    /// <summary>
    /// The store object is the lock; CatchUpAsync takes the same lock to copy the tracked list.
    /// </summary>
    public void SaveState() { lock (store) store.Save(State); }
    void OnChanged() => Changed?.Invoke();
    void OnProjectsChanged() => ProjectsChanged?.Invoke();

    /// <summary>Any failure as a text key: a coordinator's or the engine's own code, else a general one.</summary>
    public static string Code(Exception exception) => exception switch
    {
        ClientException c => c.Code,
        TaskCanceledException { InnerException: TimeoutException } => "CoordinatorUnavailable",
        OperationCanceledException => "Cancelled",
        HttpRequestException or HttpIOException or System.Net.Sockets.SocketException => "CoordinatorUnavailable",
        EndOfStreamException or IOException { InnerException: System.Net.Sockets.SocketException } => "NearbyPeerUnavailable",
        FileNotFoundException or DirectoryNotFoundException => "FileNotFound",
        UnauthorizedAccessException => "PermissionDenied",
        IOException => "FileAccessFailed",
        _ => "UnexpectedError",
    };

    /// <summary>Sets the coordinator that a new installation starts with.</summary>
    public void ConfigureDefaultCoordinator(string url) { if (string.IsNullOrWhiteSpace(State.ServerUrl)) State.ServerUrl = url; }

    /// <summary>
    /// Moves to another coordinator once it answers. A mirror of the same cluster keeps the session;
    /// another cluster signs out.
    /// </summary>
    public async Task ChangeCoordinatorAsync(string url)
    {
        // Normalises the URL or throws InvalidCoordinatorUrl before any request is made.
        var server = Server(url);
        // Sent without a token; if the new address fails, this throws and nothing has changed yet.
        var next = await SendAsync<ClusterDirectory>(HttpMethod.Get, server, "/api/cluster", null, null, default);
        // Both flags must be read before cluster is overwritten below.
        var known = cluster is not null; var sameCluster = cluster?.ClusterId == next.ClusterId;
        // Closes the hub first so it is not left bound to the old address.
        await DisconnectAsync();
        State.ServerUrl = server; cluster = next;
        // Only a switch between two known, different clusters drops the token; on a first choice
        // the token is kept and checked instead.
        if (known && !sameCluster) { State.Token = null; authenticated = false; }
        SaveState();
        // While no cluster is known, the saved session is checked at the new address; a refusal forgets it.
        if (!known) try { authenticated = false; await RestoreSessionAsync(); } catch (ClientException e) when (e.Status == 401) { }
        else if (IsAuthenticated) await ConnectAsync();
        OnChanged();
    }

    public Task RegisterAsync(string server, string userName, string password) => RegisterAsync(server, userName, password, password, default);

    /// <summary>Creates an account on that coordinator and signs in to it.</summary>
    public async Task RegisterAsync(string server, string userName, string password, string confirmation, CancellationToken ct)
    {
        // Both checks run locally, before any request.
        if (!UserNameRules.IsValid(userName)) throw new ClientException("InvalidUserName");
        if (password != confirmation) throw new ClientException("PasswordMismatch");
        var url = Server(server);
        // Whatever session existed is replaced by the new one in SignedInAsync.
        await SignedInAsync(url, await SendAsync<AuthResponse>(HttpMethod.Post, url, "/api/auth/register", new RegisterAccountRequest(userName, password, confirmation) { UserName = userName }, null, ct));
    }

    public async Task LoginAsync(string server, string userName, string password)
    {
        var url = Server(server);
        await SignedInAsync(url, await SendAsync<AuthResponse>(HttpMethod.Post, url, "/api/auth/login", new LoginRequest(userName, password) { UserName = userName }, null, default));
    }

    /// <summary>
    /// Checks the saved session with the coordinator at start. A refused session is forgotten; an
    /// unreachable coordinator keeps it for a later try and throws.
    /// </summary>
    public async Task RestoreSessionAsync(CancellationToken ct = default)
    {
        // With no saved token it returns at once, without connecting or raising Changed.
        if (State.Token is null) return;
        // Any failure other than a 401 propagates with the token kept and authenticated still
        // false.
        try { var profile = await GetAccountProfileAsync(ct); State.UserName = profile.UserName; authenticated = true; }
        catch (ClientException e) when (e.Status == 401) { Logout(); throw; }
        await ConnectAsync();
        OnChanged();
    }

    public async Task LogoutAsync()
    {
        // HTTP and coordinator errors are swallowed so that the local sign-out still runs.
        try { if (State.Token is not null) await PostAsync("/api/auth/logout", null); }
        catch (Exception e) when (e is HttpRequestException or ClientException) { }
        Logout();
    }

    /// <summary>Forgets the session on this device at once.</summary>
    public void Logout()
    {
        // The flags are cleared before anything else so that IsAuthenticated is false at once.
        authenticated = false; State.Token = null;
        // Not awaited, so Logout stays synchronous; hub is already null because DisconnectAsync
        // clears it before its first await.
        _ = DisconnectAsync();
        SaveState(); OnChanged();
    }

    public Task<AccountProfileResponse> GetAccountProfileAsync(CancellationToken ct = default) => GetAsync<AccountProfileResponse>("/api/account/profile", ct);

    public async Task ChooseUserNameAsync(string userName)
    {
        if (!UserNameRules.IsValid(userName)) throw new ClientException("InvalidUserName");
        var answer = await PostAsync<AuthResponse>("/api/account/username", new ChooseUserNameRequest(userName));
        // Stores the name from the answer, not the input.
        State.UserName = answer.UserName; SaveState(); OnChanged();
    }

    /// <summary>Changes the password; the coordinator ends the other sessions and hands this one a new token.</summary>
    public async Task ChangeAccountPasswordAsync(string current, string password, string confirmation)
    {
        if (password != confirmation) throw new ClientException("PasswordMismatch");
        var answer = await PostAsync<AuthResponse>("/api/account/password", new ChangeAccountPasswordRequest(current, password, confirmation));
        // The new token replaces the old one before reconnecting.
        State.Token = new(answer.AccessToken, answer.UserId); SaveState();
        // The open hub still runs on the old token; the new connection's token provider reads the
        // new one.
        await DisconnectAsync(); await ConnectAsync(); OnChanged();
    }

    public async Task DeleteAccountAsync(string password, bool confirm)
    {
        // Checked locally, so no request is sent without confirmation.
        if (!confirm) throw new ClientException("ConfirmationRequired");
        await PostAsync("/api/account/delete", new DeleteAccountRequest(password, confirm));
        Logout();
    }

    public async Task SetPresenceAsync(UserPresence presence)
    {
        // Stores the presence the coordinator returns, not the requested value.
        State.Presence = (await SendAsync<PresenceResponse>(HttpMethod.Put, State.ServerUrl, "/api/presence", new PresenceRequest(presence), State.Token, default)).Presence;
        SaveState(); OnChanged();
    }

    /// <summary>Another user as chat and presence show them.</summary>
    public Task<ChatUser> ChatUserAsync(string id) => GetAsync<ChatUser>($"/api/users/{Uri.EscapeDataString(id)}");

    /// <summary>
    /// Local only; nothing is sent to the coordinator.
    /// </summary>
    public Task SetCultureAsync(string culture) { State.Culture = culture; SaveState(); OnChanged(); return Task.CompletedTask; }
    public void SetTheme(string theme) { State.Theme = theme; SaveState(); OnChanged(); }
    public Task SetThemeAsync(string theme) { SetTheme(theme); return Task.CompletedTask; }

    async Task SignedInAsync(string server, AuthResponse answer)
    {
        // Any previous hub is closed before the token and server are replaced.
        await DisconnectAsync();
        State.ServerUrl = server; State.Token = new(answer.AccessToken, answer.UserId); State.UserName = answer.UserName;
        authenticated = true; LastError = null; SaveState();
        await ConnectAsync();
        // A saved presence other than Online is pushed to the coordinator after sign-in.
        if (State.Presence != UserPresence.Online) await SetPresenceAsync(State.Presence);
        OnChanged();
    }

    static string Server(string url) => Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https"
        ? uri.GetLeftPart(UriPartial.Authority) : throw new ClientException("InvalidCoordinatorUrl");

    /// <summary>
    /// Opens the hub for the signed-in session, kept up by automatic reconnection; a failure leaves
    /// it closed with <see cref="LastError"/> set, and a network change tries again.
    /// </summary>
    async Task ConnectAsync()
    {
        await connecting.WaitAsync();
        try
        {
            // Returns when signed out or when a hub already exists, so repeated triggers never
            // open a second connection.
            if (State.Token is null || hub is not null) return;
            // The directory refresh is best effort; the previous directory stays on failure.
            try { cluster = await GetAsync<ClusterDirectory>("/api/cluster"); } catch (Exception e) when (e is HttpRequestException or ClientException) { }
            // The token is read from State each time the provider runs, so a newer token is used
            // on the next negotiation.
            var connection = new HubConnectionBuilder()
                .WithUrl($"{State.ServerUrl}{Protocol.HubPath}?device={State.DeviceId}&name={Uri.EscapeDataString(Environment.MachineName)}", o => o.AccessTokenProvider = () => Task.FromResult(State.Token?.AccessToken))
                .WithAutomaticReconnect(new Retry()).Build();
            // After an automatic reconnect, the error is cleared and catch-up runs in the
            // background.
            connection.Reconnected += connectionId => { LastError = null; OnChanged(); _ = CatchUpAsync(); return Task.CompletedTask; };
            connection.Reconnecting += _ => { OnChanged(); return Task.CompletedTask; };
            // Clears hub only if it is still this connection, so a late close of an old connection
            // leaves a newer one in place.
            connection.Closed += _ => { if (hub == connection) hub = null; OnChanged(); return Task.CompletedTask; };
            connection.On(Protocol.ClusterChanged, async () => { try { cluster = await GetAsync<ClusterDirectory>("/api/cluster"); OnChanged(); } catch (HttpRequestException) { } });
            OnHubProjects(connection); OnHubTransfers(connection); OnHubChat(connection); OnHubSubscriptions(connection);
            // hub is assigned only after a successful start; on failure the error code is kept and
            // the connection disposed.
            try { await connection.StartAsync(); hub = connection; LastError = null; }
            catch (Exception e) { LastError = Code(e); await connection.DisposeAsync(); }
            // Catch-up runs only when this call's connection became the hub.
            if (hub == connection) await CatchUpAsync();
        }
        finally { connecting.Release(); OnChanged(); }
    }

    /// <summary>What changed on the coordinator while this device was away: the settings of its own projects, and the projects it tracks.</summary>
    async Task CatchUpAsync()
    {
        // Refreshing owned-project settings is best effort; tracked projects are still fetched
        // after a failure.
        try { foreach (var s in await OwnedProjectsAsync()) Absorb(s); }
        catch (Exception e) when (e is HttpRequestException or ClientException) { }
        // Snapshots the ids under the store lock so that changes during the awaits below do not
        // disturb the loop.
        List<Guid> tracked; lock (store) tracked = [.. State.Tracked.Select(t => t.Id)];
        foreach (var id in tracked) await FetchChangesAsync(id);
    }

    async Task DisconnectAsync()
    {
        // The field is cleared before the await, so others see no hub at once and ConnectAsync may
        // build a new one.
        var connection = hub; hub = null;
        if (connection is not null) await connection.DisposeAsync();
    }

    /// <summary>
    /// Reconnects only when the network is reported available, the session is checked, and no hub
    /// is connected.
    /// </summary>
    void NetworkChanged(object? sender, EventArgs e) { if (network?.IsAvailable == true && IsAuthenticated && !IsConnected) _ = ConnectAsync(); }

    partial void OnHubProjects(HubConnection hub);
    partial void OnHubTransfers(HubConnection hub);
    partial void OnHubChat(HubConnection hub);
    partial void OnHubSubscriptions(HubConnection hub);

    /// <summary>
    /// Retry counts 0 to 5 give delays of 1, 2, 4, 8, 16 and then 30 seconds (32 capped), and 30
    /// after that; it never returns null, so retries never stop.
    /// </summary>
    sealed class Retry : IRetryPolicy { public TimeSpan? NextRetryDelay(RetryContext c) => TimeSpan.FromSeconds(Math.Min(30, 1 << (int)Math.Min(c.PreviousRetryCount, 5))); }

    /// <summary>
    /// These helpers always use the current ServerUrl and the saved token.
    /// </summary>
    internal Task<T> GetAsync<T>(string path, CancellationToken ct = default) => SendAsync<T>(HttpMethod.Get, State.ServerUrl, path, null, State.Token, ct);
    internal Task<T> PostAsync<T>(string path, object? body, CancellationToken ct = default) => SendAsync<T>(HttpMethod.Post, State.ServerUrl, path, body, State.Token, ct);
    /// <summary>
    /// Read as JsonElement so that an empty success body is accepted.
    /// </summary>
    internal Task PostAsync(string path, object? body, CancellationToken ct = default) => SendAsync<JsonElement>(HttpMethod.Post, State.ServerUrl, path, body, State.Token, ct);
    internal Task DeleteAsync(string path, CancellationToken ct = default) => SendAsync<JsonElement>(HttpMethod.Delete, State.ServerUrl, path, null, State.Token, ct);

    /// <summary>One REST call; an <see cref="ApiError"/> answer throws its code as a <see cref="ClientException"/>.</summary>
    async Task<T> SendAsync<T>(HttpMethod method, string server, string path, object? body, SessionToken? token, CancellationToken ct)
    {
        // Trims a trailing slash so the path is not doubled; the body is serialised by its runtime
        // type.
        using var request = new HttpRequestMessage(method, server.TrimEnd('/') + path) { Content = body is null ? null : JsonContent.Create(body, body.GetType()) };
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);
        using var response = await http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            ApiError? error = null;
            // A body that is not JSON leaves error null, so the code falls back to
            // CoordinatorError; the status is kept for 401 checks.
            try { error = await response.Content.ReadFromJsonAsync<ApiError>(ct); } catch (JsonException) { }
            throw new ClientException(error?.Code ?? "CoordinatorError", (int)response.StatusCode);
        }
        // An empty success body returns default instead of failing to parse.
        if (typeof(T) == typeof(JsonElement) && response.Content.Headers.ContentLength == 0) return default!;
        return (await response.Content.ReadFromJsonAsync<T>(JsonSerializerOptions.Web, ct))!;
    }

    /// <summary>
    /// Detaches the network source first so that no reconnect starts while shutting down.
    /// </summary>
    public async ValueTask DisposeAsync() { NetworkStatus = null; await DisconnectAsync(); await StopNearbyAsync(); http.Dispose(); }
}
