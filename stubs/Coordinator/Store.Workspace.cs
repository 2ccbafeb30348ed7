// Part of the coordinator stand-in (see Program.cs): search matching, the profile's figures and the account workspace, counted from what the other parts keep.
using System.Text.RegularExpressions;
using Bravebex.Contracts;

namespace Bravebex.Coordinator;

public sealed partial class Store
{
    /// <summary>Rows of each list on one page of the account workspace.</summary>
    public const int WorkspacePage = 10;

    /// <summary>A file name against a search pattern: with * or ? a whole-name wildcard, else a part of the name; empty matches all.</summary>
    public static bool Matches(string name, string? pattern) => string.IsNullOrWhiteSpace(pattern) || (pattern.Contains('*') || pattern.Contains('?')
        ? Regex.IsMatch(name, "^" + Regex.Escape(pattern.Trim()).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase)
        : name.Contains(pattern.Trim(), StringComparison.OrdinalIgnoreCase));

    public static AccountTransfer Row(Transfer t) => new(t.Id, Path.GetFileName(t.RelativePath), t.Operation, t.State, TransferTransport.Relay, t.Size,
        t.State == TransferState.Succeeded ? t.Size : t.Offset + t.Data.Length, t.StartedAtUtc, t.ErrorCode!);

    /// <summary>The profile's figures, counted from this account's transfers and published projects.</summary>
    public AccountProfileResponse Counted(User me, AccountProfileResponse r)
    {
        lock (Gate)
        {
            var mine = Transfers.Values.Where(t => t.RequesterId == me.Id || t.OwnerId == me.Id).ToList();
            var done = mine.Where(t => t.State == TransferState.Succeeded).ToList();
            var recent = done.Where(t => t.StartedAtUtc > DateTime.UtcNow.AddDays(-30)).ToList();
            // The owner sends a download's bytes and receives an upload's; the requester the other way round.
            long Bytes(List<Transfer> list, TransferOperation owned) => list.Where(t => t.Operation != TransferOperation.Delete && t.Operation == owned == (t.OwnerId == me.Id)).Sum(t => t.Size);
            var projects = Projects.Values.Where(p => p.OwnerId == me.Id).ToList();
            var files = projects.Where(p => p.Settings.IsEnabled).SelectMany(p => p.Entries).Where(e => !e.IsDirectory).ToList();
            return r with
            {
                BytesSent = Bytes(done, TransferOperation.Download), BytesReceived = Bytes(done, TransferOperation.Upload),
                RecentBytesSent = Bytes(recent, TransferOperation.Download), RecentBytesReceived = Bytes(recent, TransferOperation.Upload),
                SuccessfulTransfers = done.Count, RecentSuccessfulTransfers = recent.Count, FailedTransfers = mine.Count(t => t.State == TransferState.Failed && t.ErrorCode != "Cancelled"),
                ProjectCount = projects.Count, PublishedProjectCount = projects.Count(p => p.Settings.IsEnabled), SharedFileCount = files.Count, SharedBytes = files.Sum(e => e.Size),
                ActiveTransferCount = mine.Count(t => !t.Finished),
            };
        }
    }
}
