using Bravebex.Contracts;
using Qs.Client;

namespace Bravebex.Tests;

public class ChatTests(StandIn coordinator) : IClassFixture<StandIn>
{
    static async Task<string> Code(Func<Task> call) => ClientEngine.Code(await Assert.ThrowsAnyAsync<Exception>(call));

    [Fact]
    public async Task ChatBothWaysLiveAndInHistoryThenRefusedOnceBlocked()
    {
        await using var one = await coordinator.UserAsync();
        await using var two = await coordinator.UserAsync();
        string oneId = one.State.Token!.UserId, twoId = two.State.Token!.UserId;
        var received = new TaskCompletionSource<ChatMessageInfo>();
        // TrySetResult lets any later message arrive without throwing, because only the first one
        // completes the task.
        two.ChatReceived += m => received.TrySetResult(m);
        // The padded text is stored trimmed, as the comparison with "hello" below shows, and the
        // recipient is online, so the message is already delivered.
        var sent = await one.SendChatAsync(twoId, " hello ");
        Assert.Equal(ChatDeliveryState.Delivered, sent.Delivery);
        var live = await received.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal((sent.Id, oneId, "hello"), (live.Id, live.SenderId, live.Text));
        await two.SendChatAsync(oneId, "hi");
        // History holds both users' messages, oldest first.
        Assert.Equal(["hello", "hi"], (await one.ChatHistoryAsync(twoId, null)).Items.Select(m => m.Text));
        var conversation = Assert.Single(await two.ChatConversationsAsync());
        Assert.Equal((oneId, "hi"), (conversation.User.Id, conversation.LastMessage.Text));
        Assert.Equal(twoId, Assert.Single((await one.ChatUsersAsync(two.State.UserName, 1)).Items).Id);

        await two.BlockUserAsync((await two.ResolveAccountUserAsync(one.State.UserName)).Id);
        Assert.Equal(oneId, Assert.Single(await two.GetBlacklistAsync()).Id);
        // Blocking works one way: the blocked user is refused with ChatBlocked while the blocker
        // can still write.
        Assert.Equal("ChatBlocked", await Code(() => one.SendChatAsync(twoId, "again")));
        await two.SendChatAsync(oneId, "the blocker still writes");
        await two.UnblockUserAsync(oneId);
        Assert.Empty(await two.GetBlacklistAsync());
        await one.SendChatAsync(twoId, "again");
    }

    [Fact]
    public async Task AnOfflineRecipientGetsPendingMessagesInPagesOfHistory()
    {
        var folder = Directory.CreateTempSubdirectory("bravebex").FullName;
        await using var one = await coordinator.UserAsync();
        var two = await coordinator.UserAsync(folder);
        var twoId = two.State.Token!.UserId;
        // Disposing the second engine and waiting makes it offline, so every message sent
        // afterwards stays pending.
        await two.DisposeAsync();
        await Task.Delay(300);
        for (var i = 0; i < ChatProtocol.PageSize + 5; i++) Assert.Equal(ChatDeliveryState.Pending, (await one.SendChatAsync(twoId, $"m{i}")).Delivery);

        var delivered = new TaskCompletionSource<ChatMessageInfo>();
        // The sender is told through ChatReceived when its pending messages reach the returning
        // recipient.
        one.ChatReceived += m => delivered.TrySetResult(m);
        await using var again = StandIn.Engine(folder);
        await again.RestoreSessionAsync();
        var latest = await again.ChatHistoryAsync(one.State.Token!.UserId, null);
        Assert.True(latest.HasMore);
        // The loop sends m0 to m(PageSize+4), and the newest page holds the last PageSize of them;
        // these texts expect PageSize 50, giving m5 to m54 here and m0 to m4 on the older page.
        Assert.Equal(("m5", "m54"), (latest.Items[0].Text, latest.Items[^1].Text));
        Assert.All(latest.Items, m => Assert.Equal(ChatDeliveryState.Delivered, m.Delivery));
        Assert.Equal(ChatDeliveryState.Delivered, (await delivered.Task.WaitAsync(TimeSpan.FromSeconds(5))).Delivery);
        // Passing the oldest shown message's send time fetches the page before it.
        var older = await again.ChatHistoryAsync(one.State.Token!.UserId, latest.Items[0].SentAtUtc);
        Assert.False(older.HasMore);
        Assert.Equal(["m0", "m1", "m2", "m3", "m4"], older.Items.Select(m => m.Text));
    }

    [Fact]
    public async Task RefusalsCarryTheirCodes()
    {
        await using var one = await coordinator.UserAsync();
        // The recipient "x" does not exist, yet blank or overlong text gives its own code, so the
        // text is checked before the recipient is looked up.
        Assert.Equal("ChatMessageEmpty", await Code(() => one.SendChatAsync("x", "  ")));
        Assert.Equal("ChatMessageTooLong", await Code(() => one.SendChatAsync("x", new string('a', ChatProtocol.MaxTextLength + 1))));
        Assert.Equal("UserNotFound", await Code(() => one.SendChatAsync("x", "hi")));
        Assert.Equal("UserNotFound", await Code(() => one.ResolveAccountUserAsync("nobody00")));
        Assert.Equal("UserNotFound", await Code(() => one.BlockUserAsync("x")));
    }
}
