namespace TViewAlertsCopier;

internal static class HistoryReader
{
    /// <summary>
    /// Appends an older page to the rows read so far. The page starts somewhere inside ordered's
    /// tail; only the rows past ordered's end are new. For example 5,4,3 and 4,3,2,1 give
    /// 5,4,3,2,1.
    /// </summary>
    internal static void MergePage(List<AlertLogEntry> ordered, IReadOnlyList<AlertLogEntry> page)
    {
        for (var start = 0; start < ordered.Count; start++)
        {
            var overlap = Math.Min(ordered.Count - start, page.Count);
            if (Enumerable.Range(0, overlap).All(offset => NewSignalTracker.Key(ordered[start + offset]) == NewSignalTracker.Key(page[offset])))
            {
                ordered.AddRange(page.Skip(overlap));
                return;
            }
        }
        throw new LogContinuityException("The older history page does not overlap the rows already read.");
    }
}
