/*
 * Streams a release file into a cache folder and measures it as it arrives, counting bytes and
 * hashing them with SHA-256, then checks both against the ClientUpdate. Any failure, including
 * cancellation, deletes what was written and rethrows. CleanCache is a separate sweep that removes
 * old files from the same folder.
 */
using System.Security.Cryptography;

namespace Qs.Client;

/// <summary>Downloads a release into the updates cache; a file that fails its size or SHA-256 is never kept.</summary>
public static class ClientUpdateDownload
{
    /// <summary>
    /// Age is measured from the caller's nowUtc, so a file last written 25 hours earlier is deleted
    /// and one written 23 hours earlier is kept; a locked or read-only file is skipped rather than
    /// ending the sweep.
    /// </summary>
    public static void CleanCache(string directory, DateTime nowUtc)
    {
        if (!Directory.Exists(directory)) return;
        // Files younger than a day may still belong to an updater that is finishing.
        foreach (var file in new DirectoryInfo(directory).EnumerateFiles())
            if (nowUtc - file.LastWriteTimeUtc > TimeSpan.FromDays(1))
                try { file.Delete(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    public static async Task<string> DownloadAsync(HttpClient http, ClientUpdate update, string directory, IProgress<double>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(directory);
        // Only the last segment of the feed's file name is kept, so a name such as "../setup.exe"
        // is written as "setup.exe" inside the directory.
        var path = Path.Combine(directory, Path.GetFileName(update.FileName));
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
            // in chunks instead of being buffered whole in memory.
            using var response = await http.GetAsync(update.Download, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var source = await response.Content.ReadAsStreamAsync(ct))
            await using (var target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                long total = 0;
                for (int n; (n = await source.ReadAsync(buffer, ct)) > 0;)
                {
                    // The running total is checked before the chunk is hashed or written, so a
                    // body longer than declared stops at the first chunk that goes past Bytes.
                    if ((total += n) > update.Bytes) throw new ClientException("UpdateVerificationFailed");
                    hash.AppendData(buffer, 0, n);
                    await target.WriteAsync(buffer.AsMemory(0, n), ct);
                    progress?.Report((double)total / update.Bytes);
                }
                // A body shorter than declared fails the size test; the hex comparison ignores
                // case because ToHexString gives upper case and the feed's digest may use either.
                if (total != update.Bytes || !Convert.ToHexString(hash.GetHashAndReset()).Equals(update.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new ClientException("UpdateVerificationFailed");
            }
            return path;
        }
        catch
        {
            // File.Delete does not throw for a missing file, so this is also harmless when the
            // request failed before the file was created.
            File.Delete(path);
            throw;
        }
    }
}
