/*
 * Immutable positional records for account requests (password change, deletion) and for project,
 * transfer and command summaries; as records they compare by value.
 */
using System;
namespace Bravebex.Contracts;

/// <summary>
/// Nothing here checks that ConfirmPassword matches NewPassword.
/// </summary>
public record ChangeAccountPasswordRequest(string CurrentPassword, string NewPassword, string ConfirmPassword);
public record DeleteAccountRequest(string Password, bool Confirm);
public record AccountProject(ProjectSettings Settings, string DeviceName, bool IsOnline, int FileCount, long TotalBytes, int ActiveTransfers);
public record AccountTransfer(Guid Id, string FileName, TransferOperation Operation, TransferState State, TransferTransport Transport, long Size, long BytesTransferred, DateTime StartedAtUtc, string ErrorCode);
public record AccountCommand(Guid Id, string Action, string RelativePath, string State, string ErrorCode);
