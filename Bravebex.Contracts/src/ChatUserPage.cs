using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using static System.Text.Json.JsonSerializer;

namespace Bravebex.Contracts;

/// <summary>
/// Record equality compares Items by list reference, not by element contents.
/// </summary>
public record ChatUserPage(List<ChatUser> Items, int Total, int Page);
