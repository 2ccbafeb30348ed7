/*
 * Groups one client release for a platform, its version and revision, with the files that make it
 * up.
 */
namespace Bravebex.Contracts;

/// <summary>
/// Record equality compares Files by array reference, not by the elements it holds.
/// </summary>
public sealed record ClientRelease(
    string Platform,
    string Version,
    long Revision,
    ClientReleaseFile[] Files);
