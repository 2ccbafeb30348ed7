namespace Bravebex.Contracts;

/// `Email` carries the account name; `UserName` is the same
/// value under the client's preferred key. `AccountName` takes
/// `UserName` first, then `Email`.
public record LoginRequest(
    string Email,
    string Password)
{
    public string? UserName { get; init; }

    /// <summary>
    /// An empty UserName still wins over Email; only null falls back, and both null yield "".
    /// </summary>
    public string AccountName =>
        UserName ?? Email ?? "";
}
