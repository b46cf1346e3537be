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

/// <summary>
/// One Alerts → Log row. Message is the row's condition or JSON body and Status its delivery text
/// ("Webhook …"); SourceId is the UI Automation runtime id of the row, when known.
/// </summary>
internal sealed record AlertLogEntry(
    int Number,
    string Time,
    string Name,
    string Symbol,
    string Message,
    string RawText,
    string Status,
    string? SourceId);
