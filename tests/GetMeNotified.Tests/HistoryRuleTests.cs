/*
 * The history rules are tested straight on NotificationHistoryService, taken from the services
 * that Phone.Start builds. Each test gets an empty history in a fresh data folder. The tests cover
 * merging by request_uid, then request_id, then external_id; opened taking precedence over
 * received; case-blind data keys; imports that fill missing fields and trim the table to 500 rows;
 * two concurrent first calls; and false results for unknown ids.
 */
using GetMeNotified.App;
using GetMeNotified.Models;
using GetMeNotified.Services;
using Microsoft.Extensions.DependencyInjection;

namespace GetMeNotified.Tests;

/// <summary>
/// The rules of the local history, through the app's own NotificationHistoryService.
/// </summary>
public class HistoryRuleTests
{
    private static NotificationHistoryService StartHistory()
    {
        Phone.Start();
        return AppServices.Services!.GetRequiredService<NotificationHistoryService>();
    }

    /// <summary>
    /// value2 is used only when key2 is given, so passing key2 without value2 would store null.
    /// </summary>
    private static Dictionary<string, string> Data(string key, string value, string? key2 = null, string? value2 = null)
    {
        var data = new Dictionary<string, string> { [key] = value };
        if (key2 is not null)
        {
            data[key2] = value2!;
        }

        return data;
    }

    [Fact]
    public async Task Merging_ByRequestUidThenRequestIdThenExternalId_KeepsBlankIncomingTextOut()
    {
        var history = StartHistory();

        var byUid = await history.AddReceivedAsync("Uid", "stays", Data("request_uid", "u-1"));
        // The blank message " " must not replace "stays", while the new title does replace the old
        // one.
        await history.AddReceivedAsync("Uid neu", " ", Data("request_uid", "u-1"));
        var byRequestId = await history.AddReceivedAsync("Id", "id", Data("request_id", "7"));
        // Its uid u-2 is new, so the match falls back to request_id 7, and the stored entry takes
        // on the uid.
        await history.AddReceivedAsync("Id neu", "id", Data("request_uid", "u-2", "request_id", "7"));
        var byExternalId = await history.AddReceivedAsync("Ext", "ext", Data("external_id", "x-1"));
        // Neither uid nor request_id 8 matches, so external_id x-1 decides, and the entry gains
        // request_id 8.
        await history.AddReceivedAsync("Ext neu", "ext", Data("request_id", "8", "external_id", "x-1"));

        // Six adds in three merged pairs leave 3 rows.
        Assert.Equal(3, await history.CountAsync());
        var uid = (await history.GetByLocalIdAsync(byUid.LocalId))!;
        Assert.Equal(("Uid neu", "stays"), (uid.Title, uid.Message));
        Assert.Equal("u-2", (await history.GetByLocalIdAsync(byRequestId.LocalId))!.RequestUid);
        Assert.Equal("8", (await history.GetByLocalIdAsync(byExternalId.LocalId))!.RequestId);
    }

    [Fact]
    public async Task Merging_LetsOpenedWin_AndMergesDataKeysWithoutCase()
    {
        var history = StartHistory();

        var item = await history.AddReceivedAsync("T", "M", Data("request_uid", "u-1", "Amount", "1"));
        await history.AddOpenedAsync("T", "M", Data("request_uid", "u-1", "amount", "2"));
        // A later received must not turn the opened entry back into received.
        await history.AddReceivedAsync("T", "M", Data("request_uid", "u-1"));

        var stored = (await history.GetByLocalIdAsync(item.LocalId))!;
        Assert.Equal(("opened", "opened"), (stored.Direction, stored.LocalStatus));
        Assert.NotNull(stored.ReceivedAtUtc);
        // Amount and amount are expected to end as one key holding the later value, 2.
        Assert.Equal("2", Assert.Single(stored.Data, x => x.Key.Equals("amount", StringComparison.OrdinalIgnoreCase)).Value);
    }

    [Fact]
    public async Task Import_FillsMissingFields_AndTheTableIsTrimmedTo500OldestFirst()
    {
        var history = StartHistory();
        var start = DateTime.UtcNow.AddDays(-1);
        // Empty id, direction, status, and a default date must all be filled by the import.
        // bare.LocalId is read afterwards, so the import writes the new id into this same object.
        var bare = new LocalNotificationItem { LocalId = "", Direction = "", LocalStatus = "", CreatedAtUtc = default };
        var items = Enumerable.Range(0, 500)
            .Select(i => new LocalNotificationItem { Title = "Nr " + i, CreatedAtUtc = start.AddMinutes(i) })
            .Prepend(bare)
            .ToList();

        // The count returned is 501, every item imported, even though the trim then keeps only
        // 500.
        Assert.Equal(501, await history.ImportBackendItemsAsync(items));

        var stored = (await history.GetByLocalIdAsync(bare.LocalId))!;
        Assert.Equal(("synced", "synced"), (stored.Direction, stored.LocalStatus));
        // The default date becomes roughly now: start plus one day is now, minus five minutes of
        // tolerance.
        Assert.True(stored.CreatedAtUtc > start.AddDays(1).AddMinutes(-5));
        Assert.Equal(500, await history.CountAsync());
        // bare is now the newest and Nr 0, at start plus 0 minutes, the oldest, so the trim from
        // 501 to 500 drops Nr 0.
        Assert.DoesNotContain(await history.GetLatestAsync(500), x => x.Title == "Nr 0");
    }

    [Fact]
    public async Task FirstUse_TwoCallsAtOnce_BothWaitForTheTable()
    {
        // The race needs a warm thread pool, so it is tried on a few fresh phones.
        for (var round = 0; round < 10; round++)
        {
            var history = StartHistory();

            // Both counts start before the table exists, so each must wait for it to be created
            // rather than fail.
            var counts = await Task.WhenAll(history.CountAsync(), history.CountAsync());

            Assert.Equal([0, 0], counts);
        }
    }

    [Fact]
    public async Task MarkAsReadAndDelete_OfAnUnknownId_GiveFalse()
    {
        var history = StartHistory();
        var item = await history.AddReceivedAsync("T", "M", null);

        Assert.False(await history.MarkAsReadAsync("unknown"));
        // An empty id counts as unknown too.
        Assert.False(await history.DeleteAsync(""));
        Assert.True(await history.MarkAsReadAsync(item.LocalId));
        Assert.True((await history.GetByLocalIdAsync(item.LocalId))!.IsRead);
        Assert.True(await history.DeleteAsync(item.LocalId));
        Assert.Equal(0, await history.CountAsync());
    }
}
