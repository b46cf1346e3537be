/*
 * Reads the Alerts → Log panel of a bound TradingView window through UI Automation and reports
 * which entries are new since the last read. Baseline must run first; it stores the newest rows as
 * the previous capture and its head key. Check then reads one row and compares its key. If the key
 * changed, it reads down to the previous top entries and confirms the head did not move before
 * replacing the stored state. The tab and panel elements are cached between calls and rediscovered
 * from a full window snapshot when missing. WithRecovery clears them on provider errors, restores
 * the saved tab and retries once.
 */
using System.Diagnostics;
using System.Windows.Automation;

namespace TViewAlertsCopier;

/// <summary>
/// Holds the reading state that persists between Baseline and successive Check calls for a single
/// SourceBinding.
/// </summary>
internal sealed class LatestAlertsReader
{
    private SourceBinding source;
    /// <summary>
    /// Cached Log tab item and its content panel. EnsureContext rescans the window only when either
    /// is null, and WithRecovery nulls both after a provider error.
    /// </summary>
    private AutomationElement? tab;
    private AutomationElement? panel;
    /// <summary>
    /// Last accepted capture. It is null until Baseline succeeds, and CheckCore refuses to run
    /// without it. Its first three entries become the anchors for the next read.
    /// </summary>
    private AlertLogCapture? previous;
    /// <summary>
    /// Key of the newest row in previous, or "empty" when no rows were read. A one-row read
    /// compared against it detects change cheaply.
    /// </summary>
    private string? headKey;

    public LatestAlertsReader(SourceBinding source) => this.source = source;

    /// <summary>
    /// Console self-test that returns 0 on success, or prints FAIL with the message and returns 1.
    /// The whole run shares one 30 second token. The async body runs on the thread pool and is
    /// waited on synchronously.
    /// </summary>
    internal static int Probe(nint window, uint expectedPid, bool exerciseReturn = false)
    {
        try
        {
            return Task.Run(async () =>
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                // Rejects a handle that now belongs to a process other than the one expected.
                Native.GetWindowThreadProcessId(window, out uint pid);
                if (pid != expectedPid)
                    throw new InvalidOperationException("The selected window was replaced.");
                var binding = SourceBinding.Capture(window, timeout.Token, diagnostic: false);
                binding.AutoReturn = exerciseReturn;
                Console.WriteLine("SOURCE: " + binding.TabIdentityDescription);
                // The callback is attached after Capture, which itself ran with diagnostic off, so
                // only later tab messages are printed.
                binding.Diagnostic = message => Console.WriteLine("TAB: " + message);
                var reader = new LatestAlertsReader(binding);
                var watch = Stopwatch.StartNew();
                var baseline = reader.Baseline(timeout.Token);
                Console.WriteLine($"BASELINE: rows={baseline.Entries.Count}; scope discoveries={reader.DiscoveryScans}; milliseconds={watch.ElapsedMilliseconds}");
                if (exerciseReturn)
                {
                    // Refuses the switching test while any other copier window shows a "■  Stop
                    // copying" button. An instance without a main window cannot be checked, so it
                    // also aborts.
                    foreach (var other in Process.GetProcessesByName("TViewAlertsCopier"))
                    {
                        using (other)
                        {
                            if (other.Id == Environment.ProcessId)
                                continue;
                            nint otherHandle = other.MainWindowHandle;
                            if (otherHandle == 0)
                                throw new InvalidOperationException("Cannot verify that the other copier is stopped.");
                            var otherRoot = AutomationElement.FromHandle(otherHandle);
                            if (otherRoot.FindFirst(TreeScope.Descendants, new AndCondition(
                                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button),
                                new PropertyCondition(AutomationElement.NameProperty, "■  Stop copying"))) is not null)
                                throw new InvalidOperationException("Stop copying before testing real tab switching.");
                        }
                    }
                    string savedId = binding.DesktopTabId ??
                        throw new InvalidOperationException("This test requires a detected TradingView Desktop tab.");
                    // Picks an enabled, on-screen chart-tab Group whose AutomationId parses as a
                    // GUID different from the saved tab's id.
                    var otherNode = BrowserUi.Read(window, timeout.Token, false).Nodes.FirstOrDefault(node =>
                        node.Type == "Group" &&
                        node.Enabled &&
                        !node.Offscreen &&
                        DesktopChartTab.TabClass(node.ClassName) &&
                        Guid.TryParse(node.AutomationId, out _) &&
                        node.AutomationId != savedId) ?? throw new InvalidOperationException("A second Desktop tab is required for this test.");
                    var invoke = (InvokePattern)otherNode.Element.GetCurrentPattern(InvokePattern.Pattern);
                    bool attempted = false;
                    try
                    {
                        timeout.Token.ThrowIfCancellationRequested();
                        // Set before Invoke, so the finally block restores the saved tab even if
                        // Invoke itself throws.
                        attempted = true;
                        invoke.Invoke();
                        await Task.Delay(400, timeout.Token).ConfigureAwait(false);
                        bool switchedDetected = false;
                        // A plain InvalidOperationException from ValidateIdentity is taken as
                        // proof the other tab became active. A SourceIdentityException is not
                        // caught and fails the test.
                        try { binding.ValidateIdentity(); }
                        catch (InvalidOperationException error) when (error is not SourceIdentityException)
                        { switchedDetected = true; }
                        if (!switchedDetected)
                            throw new InvalidOperationException("The alternate tab did not become active; the return test is inconclusive.");

                        bool restored = false;
                        // Up to 8 tries, 250 ms apart. Check runs through WithRecovery, which
                        // calls RestoreSavedTab first. LogReadUnavailableException while the log
                        // is still reloading is swallowed and retried.
                        for (int attempt = 0; attempt < 8 && !restored; attempt++)
                        {
                            try
                            {
                                reader.Check(timeout.Token);
                                binding.ValidateIdentity();
                                restored = true;
                            }
                            catch (LogReadUnavailableException) { }
                            if (!restored)
                                await Task.Delay(250, timeout.Token).ConfigureAwait(false);
                        }
                        if (!restored)
                            throw new InvalidOperationException("The saved Desktop tab was not restored during the test.");
                        Console.WriteLine("PASS: real TradingView Desktop Group/Invoke tab switched away and returned to the exact saved GUID; no orders sent.");
                    }
                    finally
                    {
                        if (attempted)
                        {
                            // Uses its own 10 second token, so restoration still runs after the
                            // main token has been cancelled.
                            using var restoreTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                            binding.RestoreSavedTab(restoreTimeout.Token);
                        }
                    }
                }
                // Five timed checks, 100 ms apart, print the row and node counts and the new-entry
                // count of each read.
                for (int i = 0; i < 5; i++)
                {
                    await Task.Delay(100, timeout.Token).ConfigureAwait(false);
                    watch.Restart();
                    var update = reader.Check(timeout.Token);
                    Console.WriteLine($"CHECK {i + 1}: rows read={update.RowsRead}; nodes read={update.NodesRead}; new={update.NewCount}; scope discoveries={reader.DiscoveryScans}; milliseconds={watch.ElapsedMilliseconds}");
                }
                return 0;
            }).GetAwaiter().GetResult();
        }
        catch (Exception error)
        {
            // Every exception, including cancellation by the 30 second timeout, becomes exit code
            // 1.
            Console.WriteLine("FAIL: " + error.Message);
            return 1;
        }
    }

    internal SourceBinding Source => source;
    /// <summary>
    /// Counts full window snapshots taken for discovery or recovery; it is not incremented by
    /// ordinary slice reads.
    /// </summary>
    internal int DiscoveryScans { get; private set; }
    /// <summary>
    /// Both values come from the latest ReadSlice. CheckCore adds them up across its several reads
    /// into the update's totals.
    /// </summary>
    internal int LastRowsRead { get; private set; }
    internal int LastNodesRead { get; private set; }

    /// <summary>
    /// Reads at most three rows, which is the number of anchors CheckCore later uses, and stores
    /// them as the starting state.
    /// </summary>
    internal AlertLogCapture Baseline(CancellationToken token) => WithRecovery(token, () =>
    {
        EnsureContext(token);
        var read = ReadSlice(3, null, token);
        previous = read.Capture;
        headKey = read.HeadKey;
        return read.Capture;
    });

    /// <summary>
    /// The first attempt requires an exact anchor match. After recovery, the retry matches by
    /// content instead and is marked Recovered.
    /// </summary>
    internal LiveLogUpdate Check(CancellationToken token) => WithRecovery(token, () => CheckCore(token, false), () => CheckCore(token, true) with { Recovered = true });

    /// <summary>
    /// Runs read after RestoreSavedTab. On a provider error other than an identity error, it clears
    /// the cached elements, rescans the window and rediscovers the Log context. It then runs
    /// recovered, or read if none was given, exactly once. A second provider error becomes
    /// LogReadUnavailableException, flagged as a continuity failure if either error was a
    /// LogContinuityException.
    /// </summary>
    private T WithRecovery<T>(CancellationToken token, Func<T> read, Func<T>? recovered = null)
    {
        try
        {
            bool recoveredAutomatically = source.RestoreSavedTab(token);
            var result = read();
            // When RestoreSavedTab reports that it switched back, a LiveLogUpdate is marked
            // Recovered. The cast goes through object because T is generic.
            return result is LiveLogUpdate update && recoveredAutomatically ? (T)(object)(update with { Recovered = true }) : result;
        }
        catch (Exception error) when (error is not SourceIdentityException && PageElements.IsProviderError(error))
        {
            token.ThrowIfCancellationRequested();
            // Cleared first, so a failed retry leaves EnsureContext to rediscover everything on
            // the next call.
            tab = null;
            panel = null;
            try
            {
                source.RestoreSavedTab(token);
                source.ValidateIdentity();
                var snapshot = BrowserUi.Read(source.Window.Handle, token, false);
                DiscoveryScans++;
                source.RefreshDocument(snapshot);
                var selectableTab = AlertsLog.FindLogTab(snapshot);
                // Selects the Log tab only when AutoReturn is on, the tab supports selection and
                // it is not already selected.
                if (source.AutoReturn && selectableTab is not null &&
                    selectableTab.Element.TryGetCurrentPattern(SelectionItemPattern.Pattern, out var selectionPattern) &&
                    !((SelectionItemPattern)selectionPattern).Current.IsSelected)
                {
                    token.ThrowIfCancellationRequested();
                    // Identity is checked again immediately before Select, so the selection
                    // targets the saved tab.
                    source.ValidateIdentity();
                    ((SelectionItemPattern)selectionPattern).Select();
                    source.Diagnostic?.Invoke("Automatically selected Alerts → Log in the saved TradingView tab.");
                    // Selecting changes the panel's tree, so a fresh snapshot is taken before
                    // discovering the context.
                    snapshot = BrowserUi.Read(source.Window.Handle, token, false);
                    DiscoveryScans++;
                    source.RefreshDocument(snapshot);
                }
                DiscoverContext(snapshot);
                return (recovered ?? read)();
            }
            catch (Exception retry) when (error is not SourceIdentityException && retry is not SourceIdentityException && PageElements.IsProviderError(retry))
            {
                tab = null;
                panel = null;
                throw new LogReadUnavailableException(retry.Message, error is LogContinuityException || retry is LogContinuityException, retry);
            }
        }
    }

    /// <summary>
    /// Makes up to three attempts. Each attempt either reports an unchanged head or reads a full
    /// new batch, then confirms the head before committing it.
    /// </summary>
    private LiveLogUpdate CheckCore(CancellationToken token, bool allowContentMatch)
    {
        if (previous is null)
            throw new InvalidOperationException("Read the initial Alerts log before monitoring.");
        EnsureContext(token);

        int rows = 0, nodes = 0;
        for (int attempt = 0; attempt < 3; attempt++)
        {
            var head = ReadSlice(1, null, token);
            rows += LastRowsRead;
            nodes += LastNodesRead;
            if (head.HeadKey == headKey)
            {
                var currentHead = head.Capture.Entries.FirstOrDefault();
                var knownHead = previous.Entries.FirstOrDefault();
                // A head with the same key may still differ in Status or RawText. Then only the
                // first stored entry is replaced, and the row is returned as the changed head with
                // zero new entries.
                bool statusChanged = currentHead is not null && (
                    currentHead.Status != knownHead?.Status ||
                    currentHead.RawText != knownHead?.RawText);
                if (statusChanged)
                    previous = previous with
                    {
                        Entries = [currentHead!, .. previous.Entries.Skip(1)]
                    };
                return new LiveLogUpdate(null, statusChanged ? currentHead : null, 0, rows, nodes, false);
            }

            // Keys of up to three of the previous newest entries; fewer when the previous capture
            // held fewer rows.
            string[] anchors = previous.Entries.Take(3).Select(NewSignalTracker.Key).ToArray();
            // In anchored mode, ReadSlice stops once its trailing rows equal the anchors. In
            // content mode, no anchors are passed, and LogContinuity.Prefix locates the previous
            // entries within everything read.
            var slice = ReadSlice(null, allowContentMatch ? null : anchors, token);
            rows += LastRowsRead;
            nodes += LastNodesRead;
            int matched = allowContentMatch ? LogContinuity.Prefix(slice.Capture.Entries, previous.Entries, true) : slice.NewCount;
            // If there were previous entries but the read is empty or the match count is negative,
            // continuity is lost and nothing is accepted. With an empty previous log, every row
            // counts as new.
            if (previous.Entries.Count > 0 && (slice.Capture.Empty || matched < 0))
                throw new LogContinuityException("The previous alert records are not available or are ambiguous. Waiting for log continuity; no signals accepted.");
            if (allowContentMatch)
            {
                // Trims the batch to the new entries plus the anchor rows, matching what an
                // anchored read keeps. Example: matched 2 with 3 anchors keeps the first 5 entries
                // and sets NewCount 2.
                var prefix = slice.Capture.Entries.Take(matched + anchors.Length).ToArray();
                slice = slice with
                {
                    Capture = slice.Capture with
                    {
                        Entries = prefix,
                        RawText = string.Join("\n\n", prefix.Select(entry => entry.RawText))
                    },
                    NewCount = matched
                };
            }

            // A head that differs from the slice's head means rows arrived mid-read, so the batch
            // is discarded and the loop retries.
            var confirmation = ReadSlice(1, null, token);
            rows += LastRowsRead;
            nodes += LastNodesRead;
            if (confirmation.HeadKey != slice.HeadKey)
                continue;

            // Checked before committing, so a cancelled check leaves previous and headKey
            // unchanged.
            token.ThrowIfCancellationRequested();
            previous = slice.Capture;
            headKey = slice.HeadKey;
            return new LiveLogUpdate(slice.Capture, null, slice.NewCount, rows, nodes, false);
        }
        throw new InvalidOperationException("The newest alert changed during reading. No partial batch was accepted.");
    }

    /// <summary>
    /// Validates the source on every call but scans the window only when a cached element is
    /// missing.
    /// </summary>
    private void EnsureContext(CancellationToken token)
    {
        source.Validate();
        token.ThrowIfCancellationRequested();
        if (tab is not null && panel is not null)
            return;

        var snapshot = BrowserUi.Read(source.Window.Handle, token, false);
        DiscoveryScans++;
        DiscoverContext(snapshot);
    }

    /// <summary>
    /// Stores the elements only after it finds a complete snapshot with both the Log tab and its
    /// content panel. Otherwise it throws the user instruction and leaves the old values in place.
    /// </summary>
    private void DiscoverContext(UiSnapshot snapshot)
    {
        var selected = AlertsLog.FindLogTab(snapshot);
        var content = selected is null ? null : AlertsLog.ContentPanel(snapshot, selected);
        if (snapshot.Partial || selected is null || content is null)
            throw new InvalidOperationException("Keep the saved TradingView tab on Alerts → Log with the newest entries visible.");
        tab = selected.Element;
        panel = content.Element;
    }

    /// <summary>
    /// Walks the panel's control-view tree depth first using cached properties. maxRows stops after
    /// that many rows, and anchors stop the walk once the trailing rows match. It returns the
    /// capture, the head key and the new-row count.
    /// </summary>
    private Slice ReadSlice(int? maxRows, string[]? anchors, CancellationToken token)
    {
        source.Validate();
        token.ThrowIfCancellationRequested();
        // tab and panel are assumed set by EnsureContext or DiscoverContext before this runs.
        var tabInfo = tab!.Current;
        if (tabInfo.IsOffscreen || !tabInfo.IsEnabled || !AlertsLog.IsLogTab(tabInfo.Name) ||
            !ElementTools.BelongsToWindow(tab, source.Window.Handle) ||
            (tab.TryGetCurrentPattern(SelectionItemPattern.Pattern, out var pattern) &&
             !((SelectionItemPattern)pattern).Current.IsSelected))
            throw new InvalidOperationException("The saved Alerts → Log tab is no longer selected.");
        var panelInfo = panel!.Current;
        if (panelInfo.IsOffscreen || !ElementTools.BelongsToWindow(panel, source.Window.Handle))
            throw new InvalidOperationException("The saved Alerts Log panel is temporarily unavailable.");

        // Element-only scope: the walker fetches each child together with these properties in one
        // call instead of one round trip per property.
        var cache = new CacheRequest { TreeScope = TreeScope.Element };
        foreach (var property in new[] { AutomationElement.NameProperty, AutomationElement.ControlTypeProperty,
                 AutomationElement.ClassNameProperty, AutomationElement.AutomationIdProperty,
                 AutomationElement.BoundingRectangleProperty, AutomationElement.IsEnabledProperty,
                 AutomationElement.IsOffscreenProperty, AutomationElement.IsInvokePatternAvailableProperty,
                 AutomationElement.IsScrollPatternAvailableProperty })
            cache.Add(property);

        var walker = TreeWalker.ControlViewWalker;
        var entries = new List<AlertLogEntry>();
        var headings = new List<UiNode>();
        var emptyTexts = new List<UiNode>();
        int visited = 0;
        bool matched = false;
        var elapsed = Stopwatch.StartNew();

        // Every node visited counts toward the limit. The walk is capped at 6000 nodes or 6
        // seconds.
        void Budget()
        {
            token.ThrowIfCancellationRequested();
            if (++visited > 6000 || elapsed.Elapsed > TimeSpan.FromSeconds(6))
                throw new InvalidOperationException("The new-alert prefix exceeded the reading limit. Waiting for a complete log.");
        }

        // Index and parent are placeholders here. Callers reassign them with `with` when they
        // place the node into a tree.
        UiNode Node(AutomationElement element, int index, int parent)
        {
            Budget();
            var data = element.Cached;
            string type = data.ControlType.ProgrammaticName.Replace("ControlType.", "");
            bool enabled = data.IsEnabled;
            bool offscreen = data.IsOffscreen;
            bool clickable = element.GetCachedPropertyValue(AutomationElement.IsInvokePatternAvailableProperty) is bool value && value ||
                type is "Button" or "TabItem" or "Hyperlink" or "MenuItem" or "SplitButton";
            return new UiNode(index, parent, data.Name, type, data.ClassName, data.AutomationId, data.BoundingRectangle, enabled, offscreen, clickable, element);
        }

        // Builds a minimal tree: the panel, the tab, and a "Log counter" group at index 2. Day
        // headings seen so far are placed under that group, so each row is parsed with its
        // preceding headings.
        List<UiNode> Envelope()
        {
            var nodes = new List<UiNode>
            {
                new(0, -1, "Alerts", "Group", "alertsPanel", "", panelInfo.BoundingRectangle, true, false, false, panel),
                new(1, 0, tabInfo.Name, "TabItem", "", "", tabInfo.BoundingRectangle, true, false, true, tab),
                new(2, 0, "Log counter", "Group", "", "", panelInfo.BoundingRectangle, true, false, false, panel)
            };
            foreach (var heading in headings)
                nodes.Add(heading with { Index = nodes.Count, Parent = 2 });
            return nodes;
        }

        AlertLogEntry ReadRow(UiNode row)
        {
            // An off-screen first row means the list is not showing its newest entries.
            if (entries.Count == 0 && row.Offscreen)
                throw new InvalidOperationException("Scroll Alerts → Log to the newest entries.");

            var nodes = Envelope();
            // Copies the row's descendants in preorder, each parented to its copy's index, and
            // refuses rows nested deeper than 24 levels.
            void Subtree(UiNode node, int parent, int depth)
            {
                if (depth > 24)
                    throw new InvalidOperationException("The alert row structure is too deep to read completely.");
                int child = nodes.Count;
                nodes.Add(node with { Index = child, Parent = parent });
                var descendant = walker.GetFirstChild(node.Element, cache);
                while (descendant is not null)
                {
                    Subtree(Node(descendant, 0, 0), child, depth + 1);
                    descendant = walker.GetNextSibling(descendant, cache);
                }
            }

            Subtree(row, 2, 0);
            var parsed = AlertsLog.Extract(new UiSnapshot(nodes, false), source.Window.WindowTitle);
            // Each row must parse to exactly one entry, or the read is rejected as incomplete.
            if (parsed is null || parsed.Entries.Count != 1)
                throw new InvalidOperationException("The newest alert row could not be read completely.");
            // Number is the 1-based position within this read. SourceId joins the element's
            // runtime id with dots.
            return parsed.Entries[0] with { Number = entries.Count + 1, SourceId = string.Join(".", row.Element.GetRuntimeId()) };
        }

        // Returns true to stop the entire walk. Rows are not descended here, because ReadRow
        // copies their subtree.
        bool Visit(UiNode node, int depth)
        {
            if (depth > 40)
                throw new InvalidOperationException("The Alerts panel structure changed. Waiting for a readable log.");
            if (AlertsLog.Row(node))
            {
                entries.Add(ReadRow(node));
                // A batch larger than 2000 rows is rejected rather than partly accepted.
                if (entries.Count > 2000)
                    throw new InvalidOperationException("Too many new alerts to read as a complete batch.");
                if (maxRows is int limit && entries.Count >= limit)
                    return true;
                // Example: anchors A,B,C and rows X,Y,A,B,C read in order match after the fifth
                // row, giving 5 − 3 = 2 new rows.
                if (anchors is { Length: > 0 } && entries.Count >= anchors.Length &&
                    entries.TakeLast(anchors.Length).Select(NewSignalTracker.Key).SequenceEqual(anchors))
                {
                    matched = true;
                    return true;
                }
                return false;
            }
            // Off-screen subtrees are skipped, except Document and TabItem nodes.
            if (node.Offscreen && node.Type is not ("Document" or "TabItem"))
                return false;

            if (node.Type == "Text")
            {
                if (AlertsLog.DayHeading(node.Name))
                    headings.Add(node);
                if (AlertsLog.EmptyText(node.Name))
                    emptyTexts.Add(node);
            }
            // Any vertically scrollable container scrolled more than 0.1 percent from the top
            // aborts the read.
            if (node.Element.GetCachedPropertyValue(AutomationElement.IsScrollPatternAvailableProperty) is bool scrollable &&
                scrollable && node.Element.TryGetCurrentPattern(ScrollPattern.Pattern, out var pattern))
            {
                var scroll = (ScrollPattern)pattern;
                if (scroll.Current.VerticallyScrollable && scroll.Current.VerticalScrollPercent > .1)
                    throw new InvalidOperationException("Scroll Alerts → Log to the newest entries before monitoring.");
            }

            var child = walker.GetFirstChild(node.Element, cache);
            while (child is not null)
            {
                if (Visit(Node(child, 0, 0), depth + 1))
                    return true;
                child = walker.GetNextSibling(child, cache);
            }
            return false;
        }

        // GetUpdatedCache loads the panel's properties so Node can read them from the cache like
        // any child.
        var panelNode = Node(panel!.GetUpdatedCache(cache), 0, -1);
        Visit(panelNode, 0);
        AlertLogCapture capture;
        // No rows: the log counts as empty only if Extract confirms it from the empty-state texts.
        // Otherwise the read fails.
        if (entries.Count == 0)
        {
            var emptyNodes = Envelope();
            foreach (var text in emptyTexts)
                emptyNodes.Add(text with { Index = emptyNodes.Count, Parent = 2 });
            capture = AlertsLog.Extract(new UiSnapshot(emptyNodes, false), source.Window.WindowTitle) ??
                throw new InvalidOperationException("The newest alert is unavailable; an empty log is not confirmed.");
        }
        else
        {
            // Rows were read but the anchors never matched, so the boundary with the previous read
            // is unknown.
            if (anchors is { Length: > 0 } && !matched)
                throw new LogContinuityException("The previous alert boundary was not found. Waiting for log continuity; no signals accepted.");
            capture = new(
                DateTimeOffset.Now,
                source.Window.WindowTitle,
                entries,
                string.Join("\n\n", entries.Select(entry => entry.RawText)),
                false,
                false);
        }

        // Validated again after the walk, so a capture is discarded if the source changed while it
        // was being read.
        source.Validate();
        token.ThrowIfCancellationRequested();
        LastRowsRead = entries.Count;
        LastNodesRead = visited;
        // Head key is "empty" when no rows were read. NewCount is the rows before the anchors when
        // matched, otherwise every row read.
        return new(capture, entries.Count == 0 ? "empty" : NewSignalTracker.Key(entries[0]), matched ? entries.Count - anchors!.Length : entries.Count);
    }

    /// <summary>
    /// Result of one ReadSlice call: the capture, the newest row's key, and how many of its rows
    /// are new.
    /// </summary>
    private sealed record Slice(AlertLogCapture Capture, string HeadKey, int NewCount);
}
