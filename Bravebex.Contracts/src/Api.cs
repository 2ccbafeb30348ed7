/*
 * Plain data records for a transfer API: a resume request, a transfer status snapshot that can
 * embed a direct-connection plan, and a receipt of an operation's outcome.
 */
using System;
using System.Collections.Generic;

namespace Bravebex.Contracts;

/// <summary>
/// Only Success and ErrorCode are constructor arguments; the other properties keep their defaults
/// (empty Guid, null) unless set in an object initializer.
/// </summary>
public record TransferReceipt(bool Success, string? ErrorCode = null)
{
    public Guid AttemptId { get; init; }
    public string? Sha256 { get; init; }
    public string? SegmentSha256 { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, not by its contents.
    /// </summary>
    public List<string>? DeletedResourceIds { get; init; }
}

public record TransferResponse(Guid Id, TransferState State, long Size, long BytesTransferred, string? ErrorCode, DateTime ExpiresAtUtc)
{
    public Guid AttemptId { get; init; }
    public long AttemptNumber { get; init; }
    public Guid? CoordinatorId { get; init; }
    public long Offset { get; init; }
    public long ConfirmedOffset { get; init; }
    public string? Sha256 { get; init; }
    public string? SourceSha256 { get; init; }
    public string? ReceiverSha256 { get; init; }
    public TransferTransport Transport { get; init; }
    public DirectPlan? Direct { get; init; }
}

public record ResumeRequest(long? Offset = null, string? Password = null)
{
    public Guid? RequesterDeviceId { get; init; }
    public bool AllowDirect { get; init; }
}

public record DirectPlan(string[] StunServers, int ConnectTimeoutSeconds, int LeaseSeconds)
{
    /// <summary>
    /// This is 0 unless set in an initializer.
    /// </summary>
    public int StunPort { get; init; }
}
