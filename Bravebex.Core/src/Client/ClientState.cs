using System.Text.Json;
using Bravebex.Contracts;

namespace Qs.Client;

/// <summary>Protects the saved state at rest; the desktop hands in the user's own key.</summary>
public interface IStateProtector { byte[] Protect(byte[] data); byte[] Unprotect(byte[] data); }

/// <summary>Whether the machine has a network, and when that changes.</summary>
public interface INetworkStatus { bool IsAvailable { get; } event EventHandler? Changed; }

public sealed record SessionToken(string AccessToken, string UserId);

/// <summary>Everything the client keeps between starts.</summary>
public sealed partial class ClientState
{
    public string Culture { get; set; } = "ru";
    public string Theme { get; set; } = "System";
    public bool CompactWindow { get; set; }
    public string ServerUrl { get; set; } = "";
    public string UserName { get; set; } = "";
    public SessionToken? Token { get; set; }
    public Guid DeviceId { get; set; } = Guid.NewGuid();
    public UserPresence Presence { get; set; }
}

/// <summary>Saves the state, protected, as one file in its folder, and reads it back.</summary>
public sealed class StateStore(string directory, IStateProtector protector)
{
    public string Directory => directory;
    string StatePath => Path.Combine(directory, "state.bin");
    /// <summary>A missing file gives a new state; one that can't be read or unprotected throws.</summary>
    public ClientState Load() => File.Exists(StatePath) ? JsonSerializer.Deserialize<ClientState>(protector.Unprotect(File.ReadAllBytes(StatePath)))! : new();
    public void Save(ClientState state)
    {
        System.IO.Directory.CreateDirectory(directory);
        File.WriteAllBytes(StatePath + ".tmp", protector.Protect(JsonSerializer.SerializeToUtf8Bytes(state)));
        File.Move(StatePath + ".tmp", StatePath, true);
    }
}

/// <summary>A failure whose <see cref="Exception.Message"/> is a text key.</summary>
public sealed class ClientException(string code, int status = 0) : Exception(code)
{
    public string Code => Message;
    public int Status => status;
}
