/*
 * Bundles a list of chat users with a total count and a page number.
 */
using System.Collections.Generic;

namespace Bravebex.Contracts;

/// <summary>
/// Record equality compares Items by list reference, not by its contents.
/// </summary>
public record ChatUserPage(List<ChatUser> Items, int Total, int Page);
