using System.ComponentModel;

namespace TViewAlertsCopier;

/// <summary>
/// One choice of the automatic check interval; the combo box shows Label.
/// </summary>
internal sealed record CheckInterval(string Label, TimeSpan Interval)
{
    public override string ToString() => Label;
}

/// <summary>
/// One alert in the main table. Only Status changes, in place, so the table is never rebuilt.
/// </summary>
internal sealed class LogRow(int number, AlertLogEntry entry, string initialStatus, bool copierStatus) : INotifyPropertyChanged
{
    private string status = initialStatus;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Arrival order in this table, 1 for the oldest row shown.
    /// </summary>
    public int Number { get; } = number;
    public string Time { get; } = entry.Time;
    public string Name { get; } = entry.Name;
    public string Symbol { get; } = entry.Symbol;
    public string Message { get; } = entry.Message;

    public string Status
    {
        get => status;
        set
        {
            if (status == value)
                return;
            status = value;
            PropertyChanged?.Invoke(this, new(nameof(Status)));
        }
    }

    /// <summary>
    /// The reader's identity of the row, so a delivery update is applied only to the row it names.
    /// </summary>
    internal string Key { get; } = NewSignalTracker.Key(entry);

    /// <summary>
    /// Status holds the copier's own result ("Other alert", "Click sent …"), which TradingView's
    /// later delivery text must not replace.
    /// </summary>
    internal bool CopierStatus { get; } = copierStatus;
}
