/*
 * Describes one release file by name, download path, byte count and SHA-256 digest as a string.
 */
namespace Bravebex.Contracts;

public sealed record ClientReleaseFile(
    string FileName,
    string DownloadPath,
    long Bytes,
    string Sha256);
