/*
 * Positional record carrying an error's code and message, compared by value.
 */
namespace Bravebex.Contracts;

public record ApiError(string Code, string Message);
