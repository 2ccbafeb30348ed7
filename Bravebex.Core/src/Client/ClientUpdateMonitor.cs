using System.Net.Http.Json;
using System.Text.Json;
using Bravebex.Contracts;

namespace Qs.Client;

/// <summary>
/// Reads the website's release feed for this installation's platform and architecture and offers a
/// release only when its revision is later than the installed one.
/// </summary>
public sealed class ClientUpdateMonitor(HttpClient http, Uri websiteUri, ClientInstallation installation, string dataDirectory) : IDisposable
{
    private readonly CancellationTokenSource disposed = new();
    private readonly string saved = Path.Combine(dataDirectory, "client-release.json");

    public ClientUpdate? Available { get; private set; }
    public event Action? Changed;

    public static HttpClient CreateHttpClient() =>
        new(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>False when the feed could not be read; Available then stays as it was.</summary>
    public async Task<bool> CheckAsync(bool userRequested = false, CancellationToken lifetime = default)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(lifetime, disposed.Token);
        ClientRelease? release;
        try
        {
            // Automatic checks within an hour of the last fetch read the saved feed, so the timer
            // does not call the website each time; a user's check always fetches.
            var last = new FileInfo(saved);
            if (!userRequested && last.Exists && DateTime.UtcNow - last.LastWriteTimeUtc < TimeSpan.FromHours(1))
                release = JsonSerializer.Deserialize<ClientRelease>(await File.ReadAllTextAsync(saved, cts.Token));
            else
            {
                release = await http.GetFromJsonAsync<ClientRelease>(
                    new Uri(websiteUri, $"/releases/{installation.Platform}/{installation.Architecture}"), cts.Token);
                Directory.CreateDirectory(dataDirectory);
                File.WriteAllText(saved, JsonSerializer.Serialize(release));
            }
        }
        catch (Exception e) when (e is HttpRequestException or IOException or JsonException or OperationCanceledException) { return false; }
        var update = release is { Files: [var file, ..] } && release.Platform == installation.Platform && release.Revision > installation.Revision
            ? new ClientUpdate(release.Version, release.Revision, file.Bytes, file.Sha256, new Uri(websiteUri, file.DownloadPath), file.FileName)
            : null;
        if (update == Available || disposed.IsCancellationRequested) return true;
        Available = update;
        Changed?.Invoke();
        return true;
    }

    public void Dispose() => disposed.Cancel();
}
