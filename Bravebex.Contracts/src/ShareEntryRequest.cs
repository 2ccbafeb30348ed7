namespace Bravebex.Contracts
{
    /// <summary>
    /// A single entry of a share: its relative path, whether it is a directory,
    /// its size, the resource id and an optional SHA-256 hash.
    /// </summary>
    public record ShareEntryRequest(string RelativePath, bool IsDirectory, long Size)
    {
        /// <summary>
        /// Init-only and not a positional parameter; unset, it is empty, not null.
        /// </summary>
        public string ResourceId { get; init; } = "";
        public string? Sha256 { get; init; }
    }
}
