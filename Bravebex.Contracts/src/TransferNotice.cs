/*
 * Immutable record of two Guids, a TransferState value and an ErrorCode string, compared by value.
 */
using System;


namespace Bravebex.Contracts;


public record TransferNotice(Guid Id, Guid AttemptId,
    TransferState State, string ErrorCode);
