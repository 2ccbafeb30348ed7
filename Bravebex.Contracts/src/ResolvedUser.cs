/*
 * Immutable record whose Id and UserName may both be null, so readers must check each.
 */
namespace Bravebex.Contracts;


public record ResolvedUser(string? Id, string? UserName);
