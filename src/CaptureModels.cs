using System;
using System.Collections.Generic;

namespace TViewAlertsCopier;

/// <summary>
/// Record equality compares Entries by list reference, not by the entries inside.
/// </summary>
internal sealed record AlertLogCapture(
    DateTimeOffset ReadAt,
    string WindowTitle,
    IReadOnlyList<AlertLogEntry> Entries,
    string RawText,
    bool Empty,
    bool Partial);

internal sealed record LiveLogUpdate(
    AlertLogCapture Changed,
    AlertLogEntry LatestUpdate,
    int NewCount,
    int RowsRead,
    int NodesRead,
    bool Recovered = false);
