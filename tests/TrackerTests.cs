namespace TViewAlertsCopier.Tests;

public class TrackerTests
{
    private static AlertLogEntry Entry(int id, string? source = null) => new(
        id, $"NOVEMBER 8 10:00:{id:00}", "Alpha", "TEST, 1m", "{\"quantity\":\"5\",\"data\":\"buy\"}",
        "Synthetic test record", "Delivered", source);

    private static AlertLogEntry[] Log(params int[] ids) => [.. ids.Select(id => Entry(id))];

    [Fact]
    public void HandsOnNewRowsOnceOldestFirst()
    {
        var tracker = new NewSignalTracker();
        tracker.Baseline(Log(4, 3, 2, 1));
        Assert.Empty(tracker.Advance(Log(4, 3, 2, 1)));
        Assert.Equal([5, 6], tracker.Advance(Log(6, 5, 4, 3, 2, 1)).Select(e => e.Number));
        Assert.Empty(tracker.Advance(Log(6, 5, 4, 3, 2, 1)));
    }

    [Fact]
    public void KeepsIdenticalHistoricalRowsApart()
    {
        var tracker = new NewSignalTracker();
        tracker.Baseline(Log(3, 3, 2, 1));
        Assert.Single(tracker.Advance(Log(4, 3, 3, 2, 1)));
    }

    [Fact]
    public void StopsOnReplacedOrClearedLogAndKeepsBoundary()
    {
        var tracker = new NewSignalTracker();
        tracker.Baseline(Log(4, 3, 2, 1));
        Assert.Throws<LogContinuityException>(() => tracker.Advance(Log(30, 29, 28)));
        Assert.Throws<LogContinuityException>(() => tracker.Advance([]));
        Assert.Single(tracker.Advance(Log(5, 4, 3, 2, 1)));
        tracker.Baseline([]);
        Assert.Single(tracker.Advance(Log(1)));
    }

    [Fact]
    public void IdentityLeavesOutDeliveryText()
    {
        var entry = Entry(1, "a");
        Assert.Equal(NewSignalTracker.Key(entry), NewSignalTracker.Key(entry with { Status = "Changed", RawText = "Changed" }));
        Assert.NotEqual(NewSignalTracker.Key(entry), NewSignalTracker.Key(entry with { SourceId = "b" }));
    }

    [Fact]
    public void RecoveryMatchesRebuiltRowsByContent()
    {
        var history = Log(4, 3, 2, 1).Select((e, i) => e with { SourceId = "old-" + i }).ToArray();
        var rebuilt = Log(4, 3, 2, 1).Select((e, i) => e with { SourceId = "new-" + i }).ToArray();
        AlertLogEntry[] arrived = [Entry(6, "n6"), Entry(5, "n5"), .. rebuilt];
        var tracker = new NewSignalTracker();
        tracker.Baseline(history);
        Assert.Throws<LogContinuityException>(() => tracker.Advance(rebuilt));
        Assert.Throws<LogContinuityException>(() => tracker.Advance(Log(30), recovered: true));
        Assert.Equal([5, 6], tracker.Advance(arrived, recovered: true).Select(e => e.Number));
        Assert.Empty(tracker.Advance(arrived));
    }

    [Fact]
    public void RecoveryRefusesAmbiguousAnchors()
    {
        var history = Log(4, 3, 2, 1).Select((e, i) => e with { SourceId = "old-" + i }).ToArray();
        Assert.True(LogContinuity.Prefix([.. history, .. history], history, recovered: true) < 0);
        AlertLogEntry[] twins = [Entry(3, "same-old-1"), Entry(3, "same-old-2")];
        Assert.True(LogContinuity.Prefix([Entry(3, "same-new-1"), Entry(3, "same-new-2")], twins, recovered: true) < 0);
    }

    [Fact]
    public void MergesOlderHistoryPagesAfterTheOverlap()
    {
        var ordered = Log(5, 4, 3).ToList();
        HistoryReader.MergePage(ordered, Log(4, 3, 2, 1));
        Assert.Equal([5, 4, 3, 2, 1], ordered.Select(e => e.Number));
        HistoryReader.MergePage(ordered, Log(4, 3));
        Assert.Equal(5, ordered.Count);
        Assert.Throws<LogContinuityException>(() => HistoryReader.MergePage(ordered, Log(9, 8)));
    }
}
