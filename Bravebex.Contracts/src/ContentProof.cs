/*
 * Immutable record pairing an attempt Guid with two hash strings, Sha256 and SegmentSha256.
 */
using System;


namespace Bravebex.Contracts;


public record ContentProof(Guid AttemptId, string Sha256,
    string SegmentSha256);
