namespace Qs.Installer.Core;

/// <summary>The release an update installs; Bytes and Sha256 describe the executable exactly.</summary>
public sealed record ClientPackage(string Version, int Revision, string Architecture, long Bytes, string Sha256);
