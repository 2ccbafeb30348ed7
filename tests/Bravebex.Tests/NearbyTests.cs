/*
 * Tests device-to-device sharing between NearbyService instances that each receive into their own
 * subfolder of one temporary directory, which Dispose deletes with everything in it. Pairing goes
 * through an invitation URI made by one service and accepted by the other, after which each side
 * lists the other as a peer. File and clipboard sends are then checked against the receiver's
 * accept callback, clipboard switch, receive folder and peer list. The shared saves counter counts
 * calls of the save callback handed to every service, and the second test checks that pairing
 * state survives a restart of the engine.
 */
using System.Security.Cryptography;
using Qs.Client;

namespace Bravebex.Tests;

public class NearbyTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory().FullName;
    int saves;

    /// <summary>
    /// Each service receives into a subfolder of dir named after it and gets a save callback that
    /// only increments saves, so a test can see that saving happened.
    /// </summary>
    NearbyService Service(string name) => new(new NearbySettings { ReceiveDirectory = Path.Combine(dir, name) }, name, () => saves++);
    /// <summary>
    /// Awaits send, requires it to throw ClientException and compares that exception's Code with
    /// the expected code.
    /// </summary>
    static async Task Refused(string code, Func<Task> send) => Assert.Equal(code, (await Assert.ThrowsAsync<ClientException>(send)).Code);
    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public async Task PairedDevicesSendFilesAndClipboardOnlyAsAllowed()
    {
        var a = Service("a"); var b = Service("b");
        // b accepts a's invitation; afterwards each side lists exactly one peer, and both sides
        // saved, which is why saves is at least 2.
        await b.PairAsync(a.CreateInvitation("127.0.0.1").ToUri(), default);
        var toA = Assert.Single(b.Settings.Peers); var toB = Assert.Single(a.Settings.Peers);
        Assert.Equal(("a", "b", "127.0.0.1"), (toA.Name, toB.Name, toB.Host)); Assert.True(saves >= 2);

        var data = RandomNumberGenerator.GetBytes(300_000); var file = Path.Combine(dir, "x.bin"); File.WriteAllBytes(file, data);
        // The accept callback records the offer and accepts only a file named x.bin, so the later
        // y.bin send is refused with NearbyRejected and nothing is written for it.
        NearbyFileOffer? offer = null; a.AcceptFile = (o, _) => Task.FromResult((offer = o).FileName == "x.bin");
        await b.SendFileAsync(toA.Id, file, default);
        Assert.Equal(new NearbyFileOffer("b", "x.bin", data.Length), offer);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, "a", "x.bin")));
        Assert.Equal("NearbyCompleted", Assert.Single(a.Transfers).Status);
        File.Copy(file, Path.Combine(dir, "y.bin"));
        await Refused("NearbyRejected", () => b.SendFileAsync(toA.Id, Path.Combine(dir, "y.bin"), default));
        Assert.False(File.Exists(Path.Combine(dir, "a", "y.bin")));
        Assert.Equal("NearbyRejected", b.Transfers[1].ErrorCode);
        // A receive folder that cannot be written is a file failure, not an unreachable coordinator.
        var folder = a.Settings.ReceiveDirectory; await a.SetReceiveDirectoryAsync(file);
        await Refused("FileAccessFailed", () => b.SendFileAsync(toA.Id, file, default));
        await a.SetReceiveDirectoryAsync(folder);

        var received = new List<string>(); a.ReceiveClipboard = (text, _) => { received.Add(text); return Task.CompletedTask; };
        // Clipboard text is refused until the receiver switches the clipboard on for that
        // particular peer, after which only "on" arrives.
        await Refused("NearbyClipboardOff", () => b.SendClipboardAsync(toA.Id, "off", default));
        await a.SetClipboardEnabledAsync(toB.Id, true); await b.SendClipboardAsync(toA.Id, "on", default);
        Assert.Equal(["on"], received);

        // After a removes b, b still lists a, so a is reached and refuses both sends as
        // NearbyNotTrusted; once a stops, the send fails as NearbyPeerUnavailable instead.
        await a.RemovePeerAsync(toB.Id); Assert.Empty(a.Settings.Peers);
        await Refused("NearbyNotTrusted", () => b.SendClipboardAsync(toA.Id, "gone", default));
        await Refused("NearbyNotTrusted", () => b.SendFileAsync(toA.Id, file, default));
        await a.StopAsync(); await Refused("NearbyPeerUnavailable", () => b.SendClipboardAsync(toA.Id, "off", default)); await b.StopAsync();
    }

    [Fact]
    public async Task PairingRefusesWrongUsedOrMalformedCodesAndIsSavedWithTheState()
    {
        // Starting nearby a second time on the same engine returns the same service instance.
        var engine = StandIn.Engine(dir); var a = await engine.StartNearbyAsync(); Assert.Same(a, await engine.StartNearbyAsync());
        var b = Service("b"); var c = Service("c"); var invitation = a.CreateInvitation("127.0.0.1");
        // A tampered secret and unparsable text are refused; the real invitation then works once,
        // and c's later use of the same invitation is refused, so a keeps a single peer.
        await Refused("NearbyPairingRefused", () => b.PairAsync((invitation with { Secret = "WRONG" }).ToUri(), default));
        await Refused("NearbyInvalidCode", () => b.PairAsync("not a code", default));
        await b.PairAsync(invitation.ToUri(), default);
        await Refused("NearbyPairingRefused", () => c.PairAsync(invitation.ToUri(), default));
        Assert.Single(a.Settings.Peers);
        await engine.StopNearbyAsync(); await b.StopAsync(); await c.StopAsync(); Assert.Null(engine.Nearby);
        // A new engine over the same directory reads back the saved peer b and the nonzero port
        // the running service used.
        var saved = StandIn.Engine(dir).State.Nearby; Assert.Equal(("b", a.Settings.Port), (Assert.Single(saved.Peers).Name, saved.Port)); Assert.NotEqual(0, saved.Port);
    }

    [Fact]
    public void QrCodePngHasThePngSignature() => Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, QrCodes.Png("bravebex-nearby://127.0.0.1:5000/AB")[..8]);
}
