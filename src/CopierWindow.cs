using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Threading;

namespace TViewAlertsCopier;

/// <summary>
/// The main window. It shows the Alerts → Log of the chosen TradingView window and, while copying,
/// sends each new signal of the chosen alert to the saved QTY and BUY/SELL targets. Every read,
/// resolve and send runs on a pool thread: UI Automation calls from this thread could wait on this
/// very thread when the other window lives in this process, as in the self-tests.
/// </summary>
internal sealed class CopierWindow : Window
{
    private const string StartText = "▶  Start copying";
    private const string StopText = "■  Stop copying";
    private static readonly System.Windows.Media.SolidColorBrush ErrorBrush = Theme.Brush("#F8A492");

    private readonly string journalPath;
    private readonly string directory;
    private readonly ApplicationLog log;
    private readonly ObservableCollection<LogRow> rows = [];
    private readonly TextBlock status = new() { Text = "Select the TradingView window that shows Alerts → Log.", TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new(14, 0, 0, 0) };
    private readonly TextBlock sourceName = new() { Text = "No TradingView window selected", Foreground = Theme.Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new(6, 0, 0, 8) };
    private readonly TextBlock targetCheck = new()
    {
        Name = "TargetCheckStatus",
        Text = "QTY, BUY and SELL are checked every minute while copying is stopped.",
        Foreground = Theme.Muted,
        TextWrapping = TextWrapping.Wrap,
        Margin = new(0, 0, 0, 12)
    };
    private readonly ComboBox intervals = new()
    {
        Name = "CheckIntervalSelector",
        ItemsSource = new CheckInterval[]
        {
            new("1 sec", TimeSpan.FromSeconds(1)), new("5 sec", TimeSpan.FromSeconds(5)), new("15 sec", TimeSpan.FromSeconds(15)),
            new("30 sec", TimeSpan.FromSeconds(30)), new("1 min", TimeSpan.FromMinutes(1))
        },
        SelectedIndex = 1,
        Width = 90,
        Margin = new(6, 0, 18, 8)
    };
    private readonly ComboBox strategies = new() { Name = "StrategySelector", MinWidth = 220, Margin = new(6, 0, 18, 8) };
    private readonly CheckBox autoReturn = new()
    {
        Name = "AutoReturnTab",
        Content = "Return to the saved tab and Alerts → Log automatically",
        IsChecked = true,
        Foreground = Theme.Foreground,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new(0, 0, 0, 8)
    };
    private readonly Button startButton = new() { Content = StartText, FontWeight = FontWeights.SemiBold };
    private readonly List<UIElement> lockedWhileCopying = [];
    private readonly DispatcherTimer checkTimer = new();
    private readonly DispatcherTimer targetTimer = new() { Interval = TimeSpan.FromMinutes(1) };
    // Held by a send and by a target check, so a check never resolves while a click is under way.
    private readonly SemaphoreSlim targetGate = new(1, 1);
    // One reader call at a time, whether it comes from the timer, a new connection or the session.
    private readonly SemaphoreSlim readGate = new(1, 1);

    private TargetBinding? qty;
    private TargetBinding? buy;
    private TargetBinding? sell;
    private LatestAlertsReader? reader;
    // The rows the reader now holds as its boundary; a session's tracker starts from them.
    private IReadOnlyList<AlertLogEntry> latest = [];
    private CancellationTokenSource connection = new();
    private CancellationTokenSource? targetCheckCancellation;
    private CancellationTokenSource? selection;
    private SelectionHook? windowHook;
    private ApplicationLogWindow? logWindow;
    private Session? session;
    // The last read failure reported, so a failure repeating at every check is logged once.
    private string? readProblem;
    private int shown;

    internal CopierWindow(string journalPath)
    {
        this.journalPath = Path.GetFullPath(journalPath);
        directory = Path.GetDirectoryName(this.journalPath)!;
        log = new ApplicationLog(Path.Combine(directory, "application-log.jsonl"));
        Title = Program.WindowTitle;
        Theme.Apply(this);
        Width = 1120;
        Height = 720;
        MinWidth = 760;
        MinHeight = 460;

        var top = new DockPanel();
        var side = Row(MakeButton("LOG", OpenLog), MakeButton("Support", () => ShowSupport(automatic: false)));
        DockPanel.SetDock(side, Dock.Right);
        top.Children.Add(side);
        var select = MakeButton("Select TradingView window", PickWindow);
        top.Children.Add(Row(select, sourceName));

        var settings = new WrapPanel();
        settings.Children.Add(Caption("Alert to copy"));
        settings.Children.Add(strategies);
        settings.Children.Add(Caption("Check every"));
        settings.Children.Add(intervals);
        settings.Children.Add(autoReturn);

        var quantity = MakeButton("Click to set QTY coordinates", () => _ = PickTargetAsync("QTY"));
        var buyTarget = MakeButton("Click to set BUY coordinates", () => _ = PickTargetAsync("BUY"));
        var sellTarget = MakeButton("Click to set SELL coordinates", () => _ = PickTargetAsync("SELL"));
        var targets = Row(quantity, buyTarget, sellTarget, MakeButton("Cancel selection", CancelSelection));
        lockedWhileCopying.AddRange([select, quantity, buyTarget, sellTarget, strategies]);

        startButton.Click += (_, _) =>
        {
            if (session is null)
                _ = StartAsync();
            else
                Stop();
        };
        var copying = new DockPanel { Margin = new(0, 0, 0, 12) };
        DockPanel.SetDock(startButton, Dock.Left);
        copying.Children.Add(startButton);
        copying.Children.Add(status);

        var table = Theme.Table("AlertRows");
        foreach (var (header, path, star) in new[] { ("#", nameof(LogRow.Number), false), ("TIME", nameof(LogRow.Time), false),
                 ("ALERT", nameof(LogRow.Name), false), ("SYMBOL", nameof(LogRow.Symbol), false),
                 ("MESSAGE", nameof(LogRow.Message), true), ("STATUS", nameof(LogRow.Status), true) })
            table.Columns.Add(new DataGridTextColumn
            {
                Header = header,
                Binding = new Binding(path) { Mode = BindingMode.OneWay },
                Width = star ? new(1, DataGridLengthUnitType.Star) : DataGridLength.Auto
            });
        table.ItemsSource = rows;

        var layout = new DockPanel { Margin = new(16) };
        foreach (var part in new UIElement[] { top, settings, targets, targetCheck, copying })
        {
            DockPanel.SetDock(part, Dock.Top);
            layout.Children.Add(part);
        }
        layout.Children.Add(table);
        Content = layout;

        checkTimer.Interval = Interval;
        checkTimer.Tick += (_, _) => _ = CheckLogAsync();
        // A change of interval counts from now, not from the last check.
        intervals.SelectionChanged += (_, _) =>
        {
            checkTimer.Stop();
            checkTimer.Interval = Interval;
            if (reader is not null)
                checkTimer.Start();
        };
        autoReturn.Checked += (_, _) => AutoReturnChanged();
        autoReturn.Unchecked += (_, _) => AutoReturnChanged();
        // While copying, the send itself resolves the targets; the minute check is for idle time.
        targetTimer.Tick += (_, _) =>
        {
            if (session is null)
                _ = CheckTargetsAsync();
        };
        targetTimer.Start();
        Closed += (_, _) =>
        {
            Stop();
            CancelTargetCheck();
            CancelSelection();
            connection.Cancel();
            checkTimer.Stop();
            targetTimer.Stop();
            log.Dispose();
        };
    }

    private TimeSpan Interval => ((CheckInterval)intervals.SelectedItem).Interval;

    private static Button MakeButton(string caption, Action clicked)
    {
        var button = new Button { Content = caption, Margin = new(0, 0, 8, 8) };
        button.Click += (_, _) => clicked();
        return button;
    }

    private static StackPanel Row(params UIElement[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var child in children)
            row.Children.Add(child);
        return row;
    }

    private static TextBlock Caption(string text) => new() { Text = text, Foreground = Theme.Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 0, 8) };

    /// <summary>
    /// The status line only; countdown ticks go here without filling the application log.
    /// </summary>
    private void ShowStatus(string message, bool error)
    {
        status.Text = message;
        status.Foreground = error ? ErrorBrush : Theme.Foreground;
    }

    private void State(string message, bool error)
    {
        ShowStatus(message, error);
        log.Record(message, error ? "ERROR" : "INFO");
    }

    private void OpenLog()
    {
        if (logWindow is not null)
        {
            logWindow.Activate();
            return;
        }
        logWindow = new ApplicationLogWindow(log) { Owner = this };
        logWindow.Closed += (_, _) => logWindow = null;
        logWindow.Show();
    }

    /// <summary>
    /// The support dialog: automatic only when the reminder is due, otherwise on request. A
    /// preferences file that cannot be read or written is reported, never fatal.
    /// </summary>
    internal void ShowSupport(bool automatic)
    {
        var store = new SupportReminderStore(Path.Combine(directory, "support-reminder.json"));
        try
        {
            if (store.Reserve(DateTimeOffset.UtcNow, automatic) is not { } presentation)
                return;
            new SupportWindow(this, presentation,
                choice => store.Choose(choice, DateTimeOffset.UtcNow),
                disabled => store.SetDisabled(disabled, DateTimeOffset.UtcNow),
                message => State(message, true)).ShowDialog();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            State("Support reminder preferences are unavailable: " + error.Message, true);
        }
    }

    private void AutoReturnChanged()
    {
        if (reader is not null)
            reader.Source.AutoReturn = autoReturn.IsChecked == true;
    }

    /// <summary>
    /// The next left click anywhere picks the window under it; the click itself is swallowed so it
    /// changes nothing in that window.
    /// </summary>
    private void PickWindow()
    {
        CancelSelection();
        try
        {
            // The hook must return at once, so the pick is handled after it.
            windowHook = new SelectionHook(click => Dispatcher.InvokeAsync(() => WindowPickedAsync(click)), suppress: true);
            ShowStatus("Click anywhere in the TradingView window. That click is not passed on to it.", false);
        }
        catch (System.ComponentModel.Win32Exception error)
        {
            State(error.Message, true);
        }
    }

    private async Task WindowPickedAsync(MouseClick click)
    {
        // The hook stays until it has swallowed this press's button-up, and then removes itself.
        if (windowHook is null)
            return;
        // A click on the copier itself, such as on Cancel selection, ends the selection.
        if (click.Window == new WindowInteropHelper(this).Handle)
        {
            State("Window selection cancelled.", false);
            return;
        }
        await ConnectAsync(click.Window);
    }

    /// <summary>
    /// Reads the Alerts log of the window, shows its newest rows and then checks it at the chosen
    /// interval. Copying stays stopped.
    /// </summary>
    internal async Task ConnectAsync(nint window)
    {
        if (session is not null)
        {
            State("Stop copying before selecting another window.", true);
            return;
        }
        connection.Cancel();
        var attempt = connection = new CancellationTokenSource();
        checkTimer.Stop();
        // Until the new window is read, nothing is connected, so copying cannot start meanwhile.
        reader = null;
        ShowStatus("Reading Alerts → Log …", false);
        // A check of the previous connection still running finishes first.
        await readGate.WaitAsync();
        try
        {
            // Opens Alerts and its Log tab when they are closed, and waits for stable rows.
            await Task.Run(() => AlertsLog.ReadAsync(WindowCapture.Read(window), attempt.Token), attempt.Token);
            var source = await Task.Run(() => SourceBinding.Capture(window, attempt.Token), attempt.Token);
            source.AutoReturn = autoReturn.IsChecked == true;
            // Tab returns are reported from the reading thread.
            source.Diagnostic = message => Dispatcher.InvokeAsync(() => log.Record(message, "INFO"));
            var next = new LatestAlertsReader(source);
            var baseline = await Task.Run(() => next.Baseline(attempt.Token), attempt.Token);
            attempt.Token.ThrowIfCancellationRequested();
            reader = next;
            latest = baseline.Entries;
            readProblem = null;
            // A new source starts a new table; while connected it is only added to.
            rows.Clear();
            shown = 0;
            AddRows(baseline.Entries.Reverse());
            sourceName.Text = source.Window.WindowTitle;
            State($"Connected to {source.TabIdentityDescription}: {baseline.Entries.Count} recent alerts shown. Copying is stopped.", false);
            checkTimer.Interval = Interval;
            checkTimer.Start();
        }
        catch (OperationCanceledException) { }
        catch (Exception error) when (PageElements.IsProviderError(error))
        {
            State("Could not read Alerts → Log: " + error.Message, true);
        }
        finally
        {
            readGate.Release();
        }
    }

    /// <summary>
    /// One check of the log: shows the new rows and, while copying, hands them to the session. A
    /// check still running when the timer ticks again is not doubled.
    /// </summary>
    private async Task CheckLogAsync()
    {
        if (reader is not { } current || !readGate.Wait(0))
            return;
        var run = session;
        var token = run?.Cancellation.Token ?? connection.Token;
        try
        {
            var update = await Task.Run(() => current.Check(token), token);
            if (update.Changed is { } changed)
                latest = changed.Entries;
            if (run is null)
            {
                Show(update);
                if (readProblem is not null)
                {
                    readProblem = null;
                    State("Alerts → Log is readable again.", false);
                }
            }
            else
                await CopyAsync(run, update, token);
        }
        catch (OperationCanceledException) { }
        catch (Exception error) when (PageElements.IsProviderError(error))
        {
            // The session keeps its boundary and retries at the next check; it never stops on its
            // own and never takes an unreadable stretch as history.
            if (error.Message != readProblem)
            {
                readProblem = error.Message;
                State(run is null ? "Alerts → Log unavailable: " + error.Message : "RECONNECTING — " + error.Message, true);
            }
        }
        finally
        {
            readGate.Release();
        }
    }

    private void Show(LiveLogUpdate update)
    {
        UpdateHead(update.LatestUpdate);
        if (update.Changed is { } changed)
            AddRows(changed.Entries.Take(update.NewCount).Reverse());
    }

    /// <summary>
    /// Rows come oldest first and each goes on top, so the table stays newest first like the log.
    /// </summary>
    private void AddRows(IEnumerable<AlertLogEntry> oldestFirst)
    {
        foreach (var entry in oldestFirst)
        {
            rows.Insert(0, new LogRow(++shown, entry, entry.Status, copierStatus: false));
            AddName(entry.Name);
        }
    }

    private void AddName(string name)
    {
        if (!strategies.Items.Contains(name))
            strategies.Items.Add(name);
    }

    /// <summary>
    /// Only the newest row's delivery text changed; it is updated in place.
    /// </summary>
    private void UpdateHead(AlertLogEntry? head)
    {
        if (head is not null && rows.Count > 0 && rows[0] is { CopierStatus: false } row && row.Key == NewSignalTracker.Key(head))
            row.Status = head.Status;
    }

    /// <summary>
    /// The copying session: runs until Stop. Its first successful read brings the table up to date
    /// and makes everything up to then history; only rows after it are sent.
    /// </summary>
    private async Task StartAsync()
    {
        if (session is not null)
            return;
        var strategy = strategies.SelectedItem as string;
        var missing = reader is null ? "Select the TradingView window first."
            : strategy is null ? "Choose the alert to copy first."
            : qty is null || buy is null || sell is null ? "Set the QTY, BUY and SELL coordinates first."
            : null;
        if (missing is not null)
        {
            State(missing, true);
            return;
        }
        TransmissionJournal journal;
        try
        {
            journal = new TransmissionJournal(journalPath);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            State("Cannot open the transmission journal (is another copier running?): " + error.Message, true);
            return;
        }
        CancelTargetCheck();
        CancelSelection();
        var run = session = new Session(strategy!, journal);
        readProblem = null;
        Copying(true);
        try
        {
            // A check that started before Start ends first, so its rows stay history.
            await readGate.WaitAsync(run.Cancellation.Token);
            readGate.Release();
            run.Cancellation.Token.ThrowIfCancellationRequested();
            checkTimer.Stop();
            checkTimer.Start();
            _ = CheckLogAsync();
            await Task.Delay(Timeout.Infinite, run.Cancellation.Token);
        }
        catch (OperationCanceledException) { }
        finally
        {
            // The journal closes only after the read or send in flight has ended.
            await readGate.WaitAsync();
            session = null;
            readProblem = null;
            readGate.Release();
            journal.Dispose();
            Copying(false);
            State("Copying stopped.", false);
        }
    }

    private void Stop() => session?.Cancellation.Cancel();

    private void Copying(bool on)
    {
        startButton.Content = on ? StopText : StartText;
        foreach (var control in lockedWhileCopying)
            control.IsEnabled = !on;
    }

    private async Task CopyAsync(Session run, LiveLogUpdate update, CancellationToken token)
    {
        if (run.Tracker is null)
        {
            Show(update);
            run.Tracker = new NewSignalTracker();
            run.Tracker.Baseline(latest);
            readProblem = null;
            State($"COPYING “{run.Strategy}” from “{reader!.Source.Window.WindowTitle}”: each new signal is sent to the saved targets.", false);
            return;
        }
        UpdateHead(update.LatestUpdate);
        if (update.Changed is { } changed)
            // A recovered read matches the boundary by content, since the rows have new UI identities.
            foreach (var entry in run.Tracker.Advance(changed.Entries, update.Recovered))
                await CopyEntryAsync(run, entry, token);
        if (readProblem is not null)
        {
            readProblem = null;
            State($"COPYING “{run.Strategy}”: Alerts → Log is readable again.", false);
        }
    }

    /// <summary>
    /// Shows one new row and sends it when it is the chosen alert. The journal reservation comes
    /// first, so a failed or interrupted send is never retried.
    /// </summary>
    private async Task CopyEntryAsync(Session run, AlertLogEntry entry, CancellationToken token)
    {
        var row = new LogRow(++shown, entry, "", copierStatus: true);
        rows.Insert(0, row);
        AddName(entry.Name);
        if (entry.Name != run.Strategy)
        {
            row.Status = "Other alert";
            return;
        }
        if (!Signal.TryParse(entry.Message, out var signal, out var invalid))
        {
            row.Status = "Invalid signal: " + invalid;
            log.Record($"{entry.Name} at {entry.Time}: invalid signal: {invalid}", "WARNING");
            return;
        }
        if (token.IsCancellationRequested)
        {
            row.Status = "Not sent: copying stopped";
            return;
        }
        var id = NewSignalTracker.Key(entry);
        var what = $"{entry.Name} at {entry.Time}: {signal.Side} {signal.QuantityText}";
        DateTimeOffset at;
        try
        {
            if (!run.Journal.Reserve(id))
            {
                row.Status = "Already sent";
                return;
            }
            row.Status = $"Sending {signal.Side} {signal.QuantityText} …";
            await targetGate.WaitAsync(token);
            try
            {
                var side = signal.Side == "BUY" ? buy! : sell!;
                var quantity = qty!;
                at = await Task.Run(() => SignalSender.SendAsync(signal, quantity, side, token), token);
            }
            finally
            {
                targetGate.Release();
            }
        }
        catch (OperationCanceledException)
        {
            row.Status = "Copying stopped during sending; not retried";
            log.Record(what + ": copying stopped during sending; not retried.", "WARNING");
            return;
        }
        catch (Exception error)
        {
            // Any failure of one send is reported on its row; the session goes on with the next.
            row.Status = "Not sent: " + error.Message;
            log.Record($"{what}: not sent: {error.Message}", "ERROR");
            Complete(run, id, "Not sent: " + error.Message, DateTimeOffset.Now);
            return;
        }
        var time = at.ToLocalTime().ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
        row.Status = "Click sent " + time;
        log.Record($"{what}: click sent at {time}.", "INFO");
        Complete(run, id, "Click sent", at);
    }

    private void Complete(Session run, string id, string result, DateTimeOffset at)
    {
        try
        {
            run.Journal.Complete(id, result, at);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            log.Record("The transmission journal could not record a result: " + error.Message, "ERROR");
        }
    }

    /// <summary>
    /// A passive check of the saved targets: nothing is focused, typed or clicked. It gives way to
    /// a send that holds the gate, and a cancelled check is no error.
    /// </summary>
    private async Task CheckTargetsAsync()
    {
        if (!targetGate.Wait(0))
            return;
        using var check = targetCheckCancellation = new CancellationTokenSource();
        try
        {
            var targets = new (string Label, TargetBinding? Binding)[] { ("QTY", qty), ("BUY", buy), ("SELL", sell) };
            if (targets.All(target => target.Binding is null))
                return;
            var results = new List<string>();
            foreach (var (label, binding) in targets)
            {
                check.Token.ThrowIfCancellationRequested();
                if (binding is null)
                {
                    results.Add(label + " not set");
                    continue;
                }
                try
                {
                    var resolved = await Task.Run(() => binding.Resolve(check.Token, activate: false), check.Token);
                    Replace(binding, resolved.Binding);
                    results.Add(label + " ok");
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    results.Add($"{label}: {error.Message}");
                }
            }
            targetCheck.Text = $"Targets checked {DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture)}: {string.Join(", ", results)}";
        }
        catch (OperationCanceledException) { }
        finally
        {
            targetCheckCancellation = null;
            targetGate.Release();
        }
    }

    private void CancelTargetCheck() => targetCheckCancellation?.Cancel();

    /// <summary>
    /// The resolved binding carries the target's current position. A target picked again while the
    /// check ran keeps the new pick.
    /// </summary>
    private void Replace(TargetBinding checkedBinding, TargetBinding current)
    {
        if (ReferenceEquals(qty, checkedBinding))
            qty = current;
        else if (ReferenceEquals(buy, checkedBinding))
            buy = current;
        else if (ReferenceEquals(sell, checkedBinding))
            sell = current;
    }

    /// <summary>
    /// Saves the control under the pointer after a five-second countdown, so the user can bring the
    /// target window forward without clicking into it. A painted BUY/SELL also gets a visual
    /// template, cropped by the user from a screenshot.
    /// </summary>
    private async Task PickTargetAsync(string label)
    {
        CancelSelection();
        using var pick = selection = new CancellationTokenSource();
        try
        {
            var click = await PointerSelection.AfterCountdownAsync(
                seconds => ShowStatus($"{label} · {seconds}s — hold the pointer over the {label} control", false), pick.Token);
            if (click.Window == new WindowInteropHelper(this).Handle)
            {
                State($"{label} not set: the pointer rested on the copier, not on the order panel.", true);
                return;
            }
            var binding = await Task.Run(() => TargetBinding.Capture(click, quantity: label == "QTY"), pick.Token);
            if (label != "QTY" && binding.CoordinateOnly)
            {
                var shot = await Task.Run(() => binding.CaptureImage(pick.Token), pick.Token);
                var point = new Point(binding.ClientX, binding.ClientY);
                var crop = new VisualCropWindow(this, shot, point, label);
                if (crop.ShowDialog() != true)
                {
                    State($"{label} selection cancelled.", false);
                    return;
                }
                binding = binding with { Visual = VisualAnchor.Create(shot.Frame, crop.SelectedArea, point, shot.Dpi) };
            }
            var other = label switch { "BUY" => sell, "SELL" => buy, _ => null };
            if (other is not null && await Task.Run(() => binding.IsSameClickTarget(other)))
            {
                State($"{label} not set: BUY and SELL must be different click targets.", true);
                return;
            }
            // A selection cancelled while the target was read is not saved.
            pick.Token.ThrowIfCancellationRequested();
            switch (label)
            {
                case "QTY": qty = binding; break;
                case "BUY": buy = binding; break;
                default: sell = binding; break;
            }
            State($"{label} set at client point {binding.ClientX},{binding.ClientY}" +
                (binding.Visual is not null ? " with its visual template." : binding.CoordinateOnly ? " (saved coordinates)." : "."), false);
        }
        catch (OperationCanceledException)
        {
            // A pick replaced by another one stays quiet; the new countdown owns the status line.
            if (selection == pick)
                State($"{label} selection cancelled.", false);
        }
        catch (Exception error) when (PageElements.IsProviderError(error))
        {
            State($"{label} not set: {error.Message}", true);
        }
        finally
        {
            if (selection == pick)
                selection = null;
        }
    }

    private void CancelSelection()
    {
        selection?.Cancel();
        if (windowHook is not null)
        {
            windowHook.Dispose();
            // A hook that already picked its window was only waiting for the button-up.
            if (!windowHook.Reported)
                State("Window selection cancelled.", false);
            windowHook = null;
        }
    }

    private sealed class Session(string strategy, TransmissionJournal journal)
    {
        internal string Strategy { get; } = strategy;
        internal TransmissionJournal Journal { get; } = journal;
        internal CancellationTokenSource Cancellation { get; } = new();
        // Set by the session's first successful read.
        internal NewSignalTracker? Tracker { get; set; }
    }
}
