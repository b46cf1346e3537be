using System.Text.Json;

namespace TViewAlertsCopier;

/// <summary>
/// Remembers which Alerts → Log rows are already known, so each new row is handed on once and
/// history is never sent.
/// </summary>
internal sealed class NewSignalTracker
{
    private IReadOnlyList<AlertLogEntry> known = [];

    /// <summary>
    /// The row's UI source plus its immutable content. Status and RawText change when delivery is
    /// reported, so they are left out.
    /// </summary>
    internal static string Key(AlertLogEntry entry) =>
        JsonSerializer.Serialize(new[] { entry.SourceId, entry.Time, entry.Name, entry.Symbol, entry.Message });

    internal void Baseline(IReadOnlyList<AlertLogEntry> newestFirst) => known = [.. newestFirst];

    /// <summary>
    /// Returns the rows above the known boundary, oldest first, and moves the boundary. A missing or
    /// ambiguous boundary throws and keeps the old one.
    /// </summary>
    internal IReadOnlyList<AlertLogEntry> Advance(IReadOnlyList<AlertLogEntry> newestFirst, bool recovered = false)
    {
        var count = LogContinuity.Prefix(newestFirst, known, recovered);
        if (count < 0)
            throw new LogContinuityException("The previous alert boundary was not found exactly once. No signals accepted.");
        known = [.. newestFirst];
        return [.. newestFirst.Take(count).Reverse()];
    }
}

internal static class LogContinuity
{
    /// <summary>
    /// Counts the rows of current that stand above previous's newest (up to 3) rows. Negative when
    /// those rows are not found exactly once. With recovered, rows match by content, since recreated
    /// UI objects get new SourceIds.
    /// </summary>
    internal static int Prefix(IReadOnlyList<AlertLogEntry> current, IReadOnlyList<AlertLogEntry> previous, bool recovered)
    {
        if (previous.Count == 0)
            return current.Count;
        string Identity(AlertLogEntry entry) => NewSignalTracker.Key(recovered ? entry with { SourceId = null } : entry);
        var anchors = previous.Take(3).ToArray();
        // Two anchors with the same content but different UI rows cannot be paired one to one
        // with recreated rows by content alone.
        if (recovered && anchors.Select(Identity).Distinct().Count() < anchors.Select(NewSignalTracker.Key).Distinct().Count())
            return -1;
        var keys = anchors.Select(Identity).ToArray();
        var positions = Enumerable.Range(0, Math.Max(0, current.Count - keys.Length + 1))
            .Where(start => keys.Select((key, offset) => Identity(current[start + offset]) == key).All(same => same))
            .Take(2)
            .ToArray();
        return positions.Length == 1 ? positions[0] : -1;
    }
}
