/*
 * Immutable record pairing an attempt Guid with a long Offset, compared by value like any record.
 */
using System;


namespace Bravebex.Contracts;


public record TransferCheckpoint(Guid AttemptId, long Offset);
