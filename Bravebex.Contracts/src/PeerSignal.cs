/*
 * Immutable record of two Guids, a Source flag, Kind and Data strings; Mid defaults to null when
 * omitted.
 */
using System;


namespace Bravebex.Contracts;


public record PeerSignal(Guid TransferId, Guid AttemptId,
    bool Source, string Kind, string Data, string? Mid = null);
