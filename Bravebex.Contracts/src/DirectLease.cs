/*
 * Immutable record of a Ready flag and an ExpiresAtUtc DateTime; nothing here enforces its Kind.
 */
using System;


namespace Bravebex.Contracts;


public record DirectLease(bool Ready, DateTime ExpiresAtUtc);
