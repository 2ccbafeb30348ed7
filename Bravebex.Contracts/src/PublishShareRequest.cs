namespace Bravebex.Contracts;

/// <summary>
/// Body for <c>POST /api/shares</c>. Publishes a share listing under a device, recording the
/// requested audience and permissions. <paramref name="PublicPermissions"/> only governs access
/// once a viewer is authorized — it does not by itself make the share visible.
/// </summary>
public record PublishShareRequest(
    Guid DeviceId,
    string Name,
    bool IsDirectory,
    ShareAudience Audience,
    SharePermission PublicPermissions,
    string? Password,
    List<UserPermissionRequest>? UserPermissions,
    List<ShareEntryRequest>? Entries)
{
    /// <summary>
    /// Optional optimistic-concurrency token: the share <em>version</em> (its current
    /// <c>CreatedAt</c> timestamp) the caller last read. Under the newest-wins-at-sync policy a
    /// concurrent offline edit carries a later timestamp, and a smaller skewed one is resolved by
    /// renaming — so the timestamp alone can't detect this publish raced such an edit. When set, the
    /// publish is written only if the share is still at that version; otherwise it is rejected with
    /// <see cref="ErrorCode.Conflict"/>. Omit for an unconditional (legacy) publish.
    /// </summary>
    public long? ExpectedVersion { get; init; }

    /// <summary>
    /// Keep an existing protected share&rsquo;s stored password when deriving the next version
    /// instead of clearing it. The owner&rsquo;s desktop sets this on a routine re-sync that
    /// carries no password (the server never reveals the stored value to reproduce) so a sync
    /// doesn&rsquo;t silently strip password protection off a shared file — while an explicit
    /// rename can still leave the share password-protected by omitting it. No-op for a new share.
    /// </summary>
    public bool PreservePassword { get; init; }

    /// <summary>
    /// Publish only the directory&rsquo;s <em>top level</em> as opaque, unnavigable entries
    /// (files, and sub-folders with no children), <b>omitting N-depth traversal</b>. The
    /// file-share default tree-walks the folder into streamable access entries;
    /// <see langword="true"/> skips that walk to save publish time and bandwidth. No-op for a
    /// plain or encrypted file share. Omitted (&rsquo;<see langword="false"/>&rsquo;) keeps the default
    /// tree-walking access-entry extraction.
    /// </summary>
    public bool CatalogOnly { get; init; }

    /// <summary>
    /// Publish-time exclusion set &mdash; the folder-level &ldquo;share partially&rdquo; choice. A
    /// directory share&rsquo;s published tree is pruned to remove every named path: an entry whose
    /// relative path matches (case-insensitively) or sits under one of these roots is dropped,
    /// directories inclusive. Paths are relative to the shared folder, &rsquo;/&rsquo;-separated, with no
    /// leading slash. Metadata only &mdash; never touches the on-disk file. Used solely to decide what
    /// is <em>published</em>; the remainder still imports and edits as a normal share. No-op for a plain
    /// or encrypted file share. Omitted (&rsquo;<see langword="null"/>&rsquo;) keeps the whole tree.
    /// </summary>
    public List<string>? ExcludedPaths { get; init; }
}
