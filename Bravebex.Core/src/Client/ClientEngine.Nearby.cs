/*
 * Starts and stops the engine's single LAN Nearby service, whose settings live in the client
 * state.
 */
namespace Qs.Client;

public sealed partial class ClientEngine
{
    // The running LAN service, or null while Nearby is stopped.
    public NearbyService? Nearby { get; private set; }

    public Task<NearbyService> StartNearbyAsync() => Task.FromResult(Nearby ??= new NearbyService(State.Nearby, Environment.MachineName, SaveState));

    /// <summary>
    /// Nearby is cleared before the await, so a start during the stop creates a fresh service.
    /// </summary>
    public async Task StopNearbyAsync() { if (Nearby is { } service) { Nearby = null; await service.StopAsync(); } }
}

public sealed partial class ClientState
{
    public NearbySettings Nearby { get; set; } = new();
}
