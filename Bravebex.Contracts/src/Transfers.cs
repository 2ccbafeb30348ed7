/*
 * Immutable records carry data for paged file search results, project control actions, password
 * access and file transfers, where a TransferRequest asks for an operation and a TransferCommand
 * describes one with its attempt details.
 */
namespace Bravebex.Contracts;

public record FileSearchPage(int Page, int PageSize, int Total, List<FileSearchHit> Items);

public record ProjectControl(string Action, string? RelativePath = null);

public record AccessRequest(string Password);

public record TransferRequest(Guid ShareId, TransferOperation Operation, string RelativePath, long? Size = null, string? Password = null)
{
    /// <summary>
    /// These init-only members are set by object initializer; unset ones stay null and AllowDirect
    /// stays false.
    /// </summary>
    public Guid? ClientRequestId { get; init; }
    public string? Sha256 { get; init; }
    public Guid? RequesterDeviceId { get; init; }
    public bool AllowDirect { get; init; }
}

public record TransferCommand(
    Guid TransferId,
    Guid ShareId,
    Guid DeviceId,
    TransferOperation Operation,
    string RelativePath,
    long Size,
    string RequesterId,
    DateTime ExpiresAtUtc)
{
    public Guid AttemptId { get; init; }
    public long AttemptNumber { get; init; }
    public long Offset { get; init; }
    /// <summary>
    /// Unlike the other optional members, this defaults to an empty string rather than null.
    /// </summary>
    public string ResourceId { get; init; } = "";
    public string? Sha256 { get; init; }
    public DirectPlan? Direct { get; init; }
}
