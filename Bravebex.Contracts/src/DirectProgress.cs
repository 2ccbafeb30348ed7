/*
 * Immutable record carrying an attempt Guid, a Source flag, a long Offset and a Connected flag.
 */
using System;


namespace Bravebex.Contracts;


public record DirectProgress(Guid AttemptId, bool Source,
    long Offset, bool Connected);
