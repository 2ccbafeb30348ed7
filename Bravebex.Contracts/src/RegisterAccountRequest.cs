/*
 * Holds registration input; AccountName uses UserName, else Email, else empty, and JSON
 * serialization skips it.
 */
using System.Text.Json.Serialization;
namespace Bravebex.Contracts;

public record RegisterAccountRequest(string Email, string Password, string ConfirmPassword)
{
	public string? UserName { get; init; }
	[JsonIgnore]
	public string AccountName => UserName ?? Email ?? "";
}
