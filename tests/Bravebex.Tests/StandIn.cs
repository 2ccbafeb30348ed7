/*
 * Hosts the coordinator in-process for a test class through xUnit's IAsyncLifetime, binding port 0
 * and reading the real address back once the server has started. Test classes take it as a class
 * fixture and create ClientEngine instances through Engine and UserAsync, which point at Url.
 */
using Bravebex.Coordinator;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Qs.Client;

namespace Bravebex.Tests;

/// <summary>The coordinator stand-in, started in-process on 127.0.0.1 for a test class.</summary>
public sealed class StandIn : IAsyncLifetime
{
    WebApplication app = null!;
    public string Url { get; private set; } = "";
    public string[] Args { get; init; } = [];
    public const string Password = "secret-pass";

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system choose a free port; any extra Args follow the URL
        // option.
        app = CoordinatorApp.Create(["--urls", "http://127.0.0.1:0", .. Args]);
        await app.StartAsync();
        // The bound address is only known after StartAsync, so Url is set here.
        Url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
    }

    public async Task DisposeAsync() => await app.DisposeAsync();

    /// <summary>
    /// Without a directory each engine gets a fresh temporary folder; its state is stored through
    /// PassThrough, which returns the bytes unchanged.
    /// </summary>
    public static ClientEngine Engine(string? directory = null) => new(new StateStore(directory ?? Directory.CreateTempSubdirectory("bravebex").FullName, new PassThrough()));

    /// <summary>A new account with a unique name, signed in on its own engine.</summary>
    public async Task<ClientEngine> UserAsync(string? directory = null)
    {
        var engine = Engine(directory);
        // Ten hex characters of a new GUID keep names apart across tests sharing one coordinator;
        // the password is passed twice.
        await engine.RegisterAsync(Url, "u" + Guid.NewGuid().ToString("N")[..10], Password, Password, default);
        return engine;
    }

    sealed class PassThrough : IStateProtector { public byte[] Protect(byte[] data) => data; public byte[] Unprotect(byte[] data) => data; }
}
