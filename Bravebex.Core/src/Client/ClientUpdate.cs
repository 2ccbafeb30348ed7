namespace Qs.Client;

/// <summary>The running client: Revision is what a release must exceed to be offered.</summary>
public sealed record ClientInstallation(string Platform, string Architecture, string Version, long Revision);

/// <summary>A later release offered for this installation; the download must match Bytes and Sha256.</summary>
public sealed record ClientUpdate(string Version, long Revision, long Bytes, string Sha256, Uri Download, string FileName);
