namespace Bravebex.Contracts;

/// <summary>What a sign-in or registration hands back: the bearer token and whose it is.</summary>
public record AuthResponse(string AccessToken, string UserId, string UserName);

/// <summary>The signed-in account with the figures the profile shows; RequiresUserName asks for a new name first.</summary>
public record AccountProfileResponse(string Id, string UserName, DateTime CreatedAtUtc, bool RequiresUserName, List<AccountDevice> Devices)
{
    public long BytesSent { get; init; }
    public long BytesReceived { get; init; }
    public long RecentBytesSent { get; init; }
    public long RecentBytesReceived { get; init; }
    public int SuccessfulTransfers { get; init; }
    public int RecentSuccessfulTransfers { get; init; }
    public int FailedTransfers { get; init; }
    public int ProjectCount { get; init; }
    public int PublishedProjectCount { get; init; }
    public int SharedFileCount { get; init; }
    public long SharedBytes { get; init; }
    public int ActiveTransferCount { get; init; }
    public int DeviceCount { get; init; }
    public int OnlineDeviceCount { get; init; }
    public int ActiveSessionCount { get; init; }
}
