/*
 * Record types carrying account data: paged workspaces and file listings, blocked users, user-name
 * choices, devices and chat users.
 */
using System;
using System.Collections.Generic;

namespace Bravebex.Contracts;

/// <summary>
/// Equality compares the lists by reference, so equal contents in separate lists are unequal.
/// </summary>
public record AccountWorkspace(
    List<AccountProject> Projects,
    List<AccountTransfer> ActiveTransfers,
    List<AccountTransfer> History,
    List<AccountCommand> Commands,
    int Page,
    int TotalPages);

public record AccountFiles(
    List<ShareEntryRequest> Items,
    int Page,
    int TotalPages);

public record BlockedUser(string Id, string UserName, DateTime BlockedAtUtc);

public record ChooseUserNameRequest(string UserName);

public record AccountDevice(Guid Id, string Name, DateTime LastSeenAtUtc, bool IsOnline);
public record ChatUser(string Id, string Name, UserPresence Presence);
