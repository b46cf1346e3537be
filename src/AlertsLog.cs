/*
 * Finds the Alerts widget's Log tab in a UI Automation snapshot of the selected window, opens it
 * if needed, and turns its rows into numbered alert entries. ReadAsync checks that the handle
 * still belongs to the saved process and clicks the Alerts button when no Log tab is visible. It
 * then selects the tab and keeps calling Extract on fresh snapshots until two reads in a row give
 * the same raw text. Extract uses FindLogTab and ContentPanel to bound the panel, then finds row
 * roots, first by row markers and otherwise by climbing from time texts. Each row's leaf texts are
 * split into time, name, symbol and condition, using class-name and automation-id hints before
 * falling back to the shape of the text.
 */
using System.Text.RegularExpressions;
using System.Windows.Automation;

namespace TViewAlertsCopier;

internal static class AlertsLog
{
    /// <summary>
    /// Accepts the English or Russian log label, optionally followed by a counter word, a bare
    /// number or a number in parentheses, such as "Log (3)"; the name is normalized first and case
    /// is ignored.
    /// </summary>
    internal static bool IsLogTab(string name) => Regex.IsMatch(BrowserUi.Normalize(name), @"^(?:Log|Журнал|Лог)(?:\s+(?:counter|сч[её]тчик|\d+|\(\d+\)))?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    static bool IsAlerts(string name) => BrowserUi.NameMatches(name, "Alerts", "Оповещения", "Сигналы");
    /// <summary>
    /// A node is the log's container if its class name or automation id carries one of the alerts
    /// widget markers, or if it is a Group or Pane named like Alerts.
    /// </summary>
    static bool HasLogScope(UiNode node) => Regex.IsMatch(node.ClassName + " " + node.AutomationId, "widgetbar-widget-alerts|alerts[-_]?log|alert[-_]?log|alertsPanel", RegexOptions.IgnoreCase) || (node.Type is "Group" or "Pane" && IsAlerts(node.Name));

    /// <summary>
    /// A candidate must be enabled, on screen, a TabItem or Button named like a log tab, and either
    /// sit under an alerts container or have an Alerts TabItem sibling. Two or more matches throw
    /// instead of guessing; none returns null.
    /// </summary>
    internal static UiNode? FindLogTab(UiSnapshot snapshot)
    {
        var tabs = snapshot.Nodes
            .Where(node => node.Enabled && !node.Offscreen && node.Type is "TabItem" or "Button" && IsLogTab(node.Name))
            .Where(node => Panel(snapshot, node) is not null || snapshot.Nodes.Any(sibling => sibling.Parent == node.Parent && sibling.Type == "TabItem" && IsAlerts(sibling.Name)))
            .ToArray();
        return tabs.Length > 1 ? throw new InvalidOperationException("Multiple Alerts Log tabs found. Select a different window.") : tabs.SingleOrDefault();
    }

    /// <summary>
    /// Climbs at most 20 ancestors, starting at the tab's parent, and returns the first with log
    /// scope; it stops at a Document or Window, or at index -1 (the root).
    /// </summary>
    static UiNode? Panel(UiSnapshot snapshot, UiNode log)
    {
        int index = log.Parent;
        for (int depth = 0; index >= 0 && depth++ < 20; index = snapshot.Nodes[index].Parent)
        {
            var node = snapshot.Nodes[index];
            if (HasLogScope(node))
                return node;
            if (node.Type is "Document" or "Window")
                break;
        }
        return null;
    }

    /// <summary>
    /// Matches whole strings shaped like a clock time with optional seconds and AM/PM, a
    /// year-month-day date with an optional time part, or a day/month date with dots or slashes
    /// followed by optional text.
    /// </summary>
    static bool TimeText(string text) => Regex.IsMatch(text, @"^(?:\d{1,2}:\d{2}(?::\d{2})?(?:\s*(?:AM|PM))?|\d{4}-\d{2}-\d{2}(?:[T ].*)?|\d{1,2}[./]\d{1,2}[./]\d{2,4}(?:[,\s]+.*)?)$", RegexOptions.IgnoreCase);

    static string Meta(UiNode node) => node.ClassName + " " + node.AutomationId;
    /// <summary>
    /// Recognizes the English and Russian empty-log placeholders, allowing a trailing period or
    /// exclamation mark.
    /// </summary>
    internal static bool EmptyText(string text) => Regex.IsMatch(BrowserUi.Normalize(text), @"^(?:No (?:triggered )?alerts(?: in (?:the )?log)?(?: yet)?|No alert (?:logs|history)|Alert(?:s)? log is empty|Nothing here yet|Журнал (?:оповещений )?пуст|Нет (?:сработавших )?оповещений|Пока нет оповещений)[.!]?$", RegexOptions.IgnoreCase);
    /// <summary>
    /// The field argument is a regex alternation tested against class name plus automation id, so
    /// "time|date" matches either word anywhere in them.
    /// </summary>
    static bool Field(UiNode node, string field) => Regex.IsMatch(Meta(node), field, RegexOptions.IgnoreCase);
    /// <summary>
    /// Any ListItem or DataItem counts as a row, as does any node whose class or id carries a
    /// log-item, log-entry, log-row or itemBody- marker.
    /// </summary>
    internal static bool Row(UiNode node) => node.Type is "ListItem" or "DataItem" || Regex.IsMatch(Meta(node), @"alert[-_]?log[-_]?item|alerts[-_]?log[-_]?item|log[-_]?entry|log[-_]?row|logItem|(?:^|\s)itemBody-", RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches day group headings such as TODAY or YESTERDAY, an English month name with a day and
    /// optional year, or a day with a Russian month name and optional year.
    /// </summary>
    internal static bool DayHeading(string name) => Regex.IsMatch(BrowserUi.Normalize(name), @"^(?:TODAY|YESTERDAY|СЕГОДНЯ|ВЧЕРА|(?:JANUARY|FEBRUARY|MARCH|APRIL|MAY|JUNE|JULY|AUGUST|SEPTEMBER|OCTOBER|NOVEMBER|DECEMBER)\s+\d{1,2}(?:,?\s+\d{4})?|\d{1,2}\s+(?:ЯНВАРЯ|ФЕВРАЛЯ|МАРТА|АПРЕЛЯ|МАЯ|ИЮНЯ|ИЮЛЯ|АВГУСТА|СЕНТЯБРЯ|ОКТЯБРЯ|НОЯБРЯ|ДЕКАБРЯ)(?:\s+\d{4})?)$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Works on live elements instead of the snapshot. Starting with the element itself, it climbs
    /// the raw view up to 40 levels to a class containing widgetbar-widget-alerts, and returns null
    /// at a Document, a Window or the tree root.
    /// </summary>
    static AutomationElement? RawAlertsPanel(AutomationElement element)
    {
        var walker = TreeWalker.RawViewWalker;
        for (int depth = 0; depth < 40; depth++)
        {
            if (Regex.IsMatch(element.Current.ClassName, "widgetbar-widget-alerts", RegexOptions.IgnoreCase))
                return element;
            if (element.Current.ControlType == ControlType.Document || element.Current.ControlType == ControlType.Window)
                break;
            var parent = walker.GetParent(element);
            if (parent is null)
                break;
            element = parent;
        }

        return null;
    }

    /// <summary>
    /// Prefers exactly one on-screen Group or Pane named like the log tab inside the tab's panel.
    /// When no panel was found, the same-widget check is done live by comparing the raw alerts
    /// ancestors of the tab and of the candidate. Zero or several candidates fall back to the
    /// panel, which may be null.
    /// </summary>
    internal static UiNode? ContentPanel(UiSnapshot snapshot, UiNode tab)
    {
        var panel = Panel(snapshot, tab);
        var logs = snapshot.Nodes
            .Where(node => !node.Offscreen && node.Type is "Group" or "Pane" && IsLogTab(node.Name))
            .Where(node => panel is null ? tab.Element is not null && node.Element is not null && RawAlertsPanel(tab.Element) is { } tabPanel && RawAlertsPanel(node.Element) is { } candidate && Automation.Compare(tabPanel, candidate) : snapshot.IsDescendant(node.Index, panel.Index))
            .ToArray();
        return logs.Length == 1 ? logs[0] : panel;
    }

    /// <summary>
    /// Returns null when there is no Log tab, the tab reports it is not selected, no panel is
    /// found, or there are no entries and no placeholder is visible.
    /// </summary>
    internal static AlertLogCapture? Extract(UiSnapshot snapshot, string title)
    {
        var tab = FindLogTab(snapshot);
        if (tab is null)
            return null;
        if (tab.Element is not null && tab.Element.TryGetCurrentPattern(SelectionItemPattern.Pattern, out var selected) && !((SelectionItemPattern)selected).Current.IsSelected)
            return null;
        var panel = ContentPanel(snapshot, tab);
        if (panel is null)
            return null;
        var panelNodes = snapshot.Nodes.Where(node => snapshot.IsDescendant(node.Index, panel.Index)).ToArray();
        // Keeps only the outermost rows below the panel, so texts inside a nested row are counted
        // once, under the enclosing row.
        var roots = panelNodes.Where(Row).Where(node =>
        {
            int ancestor = node.Parent;
            while (ancestor >= 0 && ancestor != panel.Index)
            {
                if (Row(snapshot.Nodes[ancestor]))
                    return false;
                ancestor = snapshot.Nodes[ancestor].Parent;
            }

            return true;
        }).ToArray();
        if (roots.Length == 0)
        {
            // No explicit row wrapper: climb from each time text to the nearest parent that holds exactly one time.
            var fallback = new Dictionary<int, UiNode>();
            foreach (var timeNode in panelNodes.Where(node => node.Type == "Text" && TimeText(node.Name)))
            {
                int candidate = timeNode.Parent;
                // Each climb is capped at 8 ancestors. A candidate qualifies when its subtree
                // holds 2 to 30 non-blank texts and exactly one time, for example "12:30", a title
                // and a message.
                for (int steps = 0; candidate >= 0 && candidate != panel.Index && steps++ < 8; candidate = snapshot.Nodes[candidate].Parent)
                {
                    var texts = panelNodes.Where(node => snapshot.IsDescendant(node.Index, candidate) && node.Type == "Text" && !string.IsNullOrWhiteSpace(node.Name)).ToArray();
                    if (texts.Length is >= 2 and <= 30 && texts.Count(node => TimeText(node.Name)) == 1)
                    {
                        // TryAdd ignores an ancestor that is already recorded.
                        fallback.TryAdd(candidate, snapshot.Nodes[candidate]);
                        break;
                    }
                    // Multiple visible time strings mean the candidate belongs to several
                    // rows; do not merge them into one fabricated record.
                    if (texts.Count(node => TimeText(node.Name)) > 1)
                        break;
                }
            }
            // Sorting by snapshot index keeps the fallback rows in tree order.
            roots = [.. fallback.Values.OrderBy(node => node.Index)];
        }
        // Headings are taken only from outside rows, so a date printed inside a row is not treated
        // as a group heading.
        var headingTexts = panelNodes.Where(node => node.Type == "Text" && DayHeading(node.Name) && !roots.Any(root => snapshot.IsDescendant(node.Index, root.Index))).ToArray();
        // Order records by their UIA tree position. On-screen coordinates drift as the user scrolls,
        // which would re-order the same backing set between snapshots and look like a forward scroll.
        var entries = new List<AlertLogEntry>();
        // At most 2000 roots are turned into entries; a longer list marks the capture partial.
        foreach (var root in roots.Take(2000))
        {
            var scope = panelNodes.Where(node => snapshot.IsDescendant(node.Index, root.Index)).ToArray();
            // Leaf texts are those with a non-blank name that are not actionable, not images or
            // scrollbars, and have no child with a non-blank name, so a container that repeats its
            // children's text gives way to the children.
            var texts = scope.Where(node => !string.IsNullOrWhiteSpace(node.Name) && !node.Actionable && node.Type is not ("Image" or "ScrollBar") && !scope.Any(child => child.Parent == node.Index && !string.IsNullOrWhiteSpace(child.Name))).ToArray();
            // Blank rows, and rows showing only the empty-log placeholder, produce no entry.
            if (texts.Length == 0 || texts.All(node => EmptyText(node.Name)))
                continue;
            string time = string.Join(" ", Values(texts.Where(node => Field(node, "time|date") || TimeText(node.Name))));
            string visualDay = "";
            // Only a bare clock time gets a day prefix, so "09:15" under a YESTERDAY heading
            // becomes "YESTERDAY 09:15".
            if (Regex.IsMatch(time, @"^\d{1,2}:\d{2}(?::\d{2})?(?:\s*(?:AM|PM))?$", RegexOptions.IgnoreCase))
            {
                // Picks the lowest heading whose top is at or above the row's top, with 1 pixel of
                // slack. If bounds are empty or no heading qualifies, it uses the nearest heading
                // earlier in tree order.
                visualDay = headingTexts
                        .Where(header => !header.Bounds.IsEmpty && !root.Bounds.IsEmpty && header.Bounds.Top <= root.Bounds.Top + 1)
                        .OrderByDescending(header => header.Bounds.Top)
                        .FirstOrDefault()?.Name.Trim()
                    ?? headingTexts.Where(header => header.Index < root.Index).OrderByDescending(header => header.Index).FirstOrDefault()?.Name.Trim() ?? "";
                if (visualDay.Length > 0)
                    time = visualDay + " " + time;
            }

            string name = string.Join(" ", Values(texts.Where(node => Field(node, "title|name"))));
            string symbol = string.Join(" ", Values(texts.Where(node => Field(node, "ticker|symbol"))));
            // Without a tagged symbol, takes the first text shaped like an uppercase ticker, a
            // comma and an interval, such as "NASDAQ:AAPL, 1D" or "BTCUSD, 15".
            if (symbol.Length == 0)
                symbol = texts.FirstOrDefault(node => Regex.IsMatch(node.Name.Trim(), @"^[A-Z0-9][A-Z0-9_.:!/-]*,\s*\d+(?:\.\d+)?\s*[smhdwSMHDW]?$"))?.Name.Trim() ?? "";
            string condition = string.Join(Environment.NewLine, Values(texts.Where(node => Field(node, "message|description|body"))));
            if (name.Length == 0)
                name = texts.FirstOrDefault(node => !TimeText(node.Name) && !Field(node, "ticker|symbol|message|description|body") && !node.Name.TrimStart().StartsWith('{'))?.Name.Trim() ?? "";
            if (condition.Length == 0)
                condition = string.Join(Environment.NewLine, texts.Where(node => node.Name.TrimStart().StartsWith('{') || node.Name.TrimStart().StartsWith('[')).Select(node => node.Name.Trim()));
            if (condition.Length == 0)
                condition = string.Join(Environment.NewLine, texts.Where(node => !TimeText(node.Name) && node.Name.Trim() != name && node.Name.Trim() != symbol && node.Name.Trim() != "•" && !Field(node, "ticker|symbol")).Select(node => node.Name.Trim()));

            // Holds the day prefix and every leaf text on its own line; these strings feed the
            // stability comparison in ReadAsync.
            string raw = (visualDay.Length > 0 ? visualDay + Environment.NewLine : "") + string.Join(Environment.NewLine, texts.Select(node => node.Name.Trim()));
            // Holds the first text that starts with "Webhook" or the Russian word followed by
            // whitespace; otherwise it is empty.
            string fired = texts.FirstOrDefault(node => Regex.IsMatch(node.Name, @"^Webhook\s|^Вебхук\s", RegexOptions.IgnoreCase))?.Name.Trim() ?? "";
            // Entries are numbered from 1 in the order they are added.
            entries.Add(new(entries.Count + 1, time, name, symbol, condition, raw, fired, null));
        }

        // These visible texts serve both for detecting the placeholder and as the raw text when
        // there are no entries.
        var visible = panelNodes.Where(node => !node.Offscreen && !node.Actionable && node.Type == "Text" && !string.IsNullOrWhiteSpace(node.Name)).ToArray();
        bool explicitEmpty = visible.Any(node => EmptyText(node.Name));
        if (entries.Count == 0 && !explicitEmpty)
            return null;
        // With entries, each one becomes "[n]", a newline and its raw lines, and entries are
        // separated by blank lines.
        string rawText = entries.Count > 0
            ? string.Join("\n\n", entries.Select(entry => $"[{entry.Number}]\n{entry.RawText}"))
            : string.Join(Environment.NewLine, visible.Select(node => node.Name));
        // Marked empty only when the placeholder is visible and no entries were found; marked
        // partial when the snapshot was partial or the 2000-row cap was hit.
        return new AlertLogCapture(DateTimeOffset.Now, title, entries, rawText, explicitEmpty && entries.Count == 0, snapshot.Partial || roots.Length > 2000);

        // Trims names and drops duplicates, keeping the order in which they were first seen.
        string[] Values(IEnumerable<UiNode> fields) => fields.Select(node => node.Name.Trim()).Distinct().ToArray();
    }

    internal static async Task<AlertLogCapture> ReadAsync(CapturedWindow window, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        Native.GetWindowThreadProcessId(window.Handle, out uint processId);
        // A process id of 0 means the handle no longer refers to a window; a different id means it
        // was reused.
        if (processId == 0 || processId != window.ProcessId)
            throw new InvalidOperationException("The saved window is closed or replaced. Select TradingView again.");
        var snapshot = BrowserUi.Read(window.Handle, token, includeInactive: false);
        var log = FindLogTab(snapshot);
        if (log is null)
        {
            // Exactly one enabled, on-screen Alerts button is required. After clicking it, the
            // code reads again up to 8 times, 250 ms apart, looking for the Log tab.
            var buttons = snapshot.Nodes.Where(node => node.Enabled && !node.Offscreen && node.Type == "Button" && IsAlerts(node.Name)).ToArray();
            if (buttons.Length != 1)
                throw new InvalidOperationException("A unique Alerts button was not found in the selected TradingView window.");
            await ActivateAsync(window, buttons[0], token, IsAlerts).ConfigureAwait(false);
            for (int attempt = 0; attempt < 8 && log is null; attempt++)
            {
                await Task.Delay(250, token).ConfigureAwait(false);
                snapshot = BrowserUi.Read(window.Handle, token, includeInactive: false);
                log = FindLogTab(snapshot);
            }
        }

        if (log is null)
            throw new InvalidOperationException("Alerts opened, but its Log tab was not found.");
        // The tab is activated when it lacks the selection pattern or reports that it is not
        // selected.
        if (!log.Element.TryGetCurrentPattern(SelectionItemPattern.Pattern, out var pattern) || !((SelectionItemPattern)pattern).Current.IsSelected)
            await ActivateAsync(window, log, token, IsLogTab).ConfigureAwait(false);

        AlertLogCapture? previous = null;
        // Up to 12 reads, 400 ms apart. A null read resets previous, so a match always needs two
        // non-null captures in a row.
        for (int attempt = 0; attempt < 12; attempt++)
        {
            // TradingView may page-replace records asynchronously after a click or scroll,
            // so a capture is accepted only when two consecutive reads match.
            await Task.Delay(400, token).ConfigureAwait(false);
            snapshot = BrowserUi.Read(window.Handle, token, includeInactive: false);
            var capture = Extract(snapshot, Native.GetTitle(window.Handle));
            if (capture is not null && previous is not null && capture.RawText == previous.RawText)
                return capture;
            previous = capture;
        }

        // After the loop, only the last read counts: it is returned marked partial, and if it was
        // null the method throws.
        if (previous is not null)
            return previous with { Partial = true };
        throw new InvalidOperationException("Log opened, but its records are unavailable through UI Automation. An empty log is not confirmed.");
    }

    /// <summary>
    /// Re-checks the live element before acting: same process, enabled, on screen, name still
    /// accepted by matches, and inside the window; any change throws. It then brings the window
    /// forward, focuses the element, and selects, invokes or clicks it.
    /// </summary>
    static async Task ActivateAsync(CapturedWindow window, UiNode node, CancellationToken token, Func<string, bool> matches)
    {
        token.ThrowIfCancellationRequested();
        Native.GetWindowThreadProcessId(window.Handle, out uint processId);
        var current = node.Element.Current;
        if (processId != window.ProcessId || !current.IsEnabled || current.IsOffscreen || !matches(current.Name) || !ElementTools.BelongsToWindow(node.Element, window.Handle))
            throw new InvalidOperationException("The Alerts / Log control changed. Read the logs again.");
        Native.SetForegroundWindow(window.Handle);
        if (current.IsKeyboardFocusable)
        {
            // Provider errors on focus are ignored because activation still goes ahead.
            try { node.Element.SetFocus(); }
            catch (Exception exception) when (PageElements.IsProviderError(exception)) { }
        }
        token.ThrowIfCancellationRequested();

        // Selection is used only for a TabItem that is not already selected.
        if (node.Type == "TabItem" && node.Element.TryGetCurrentPattern(SelectionItemPattern.Pattern, out var tab))
        {
            bool isSelected = ((SelectionItemPattern)tab).Current.IsSelected;
            token.ThrowIfCancellationRequested();
            if (!isSelected)
                ((SelectionItemPattern)tab).Select();
        }
        else if (node.Element.TryGetCurrentPattern(InvokePattern.Pattern, out var invoke))
        {
            token.ThrowIfCancellationRequested();
            ((InvokePattern)invoke).Invoke();
        }
        else
            await TargetMouse.ClickElementAsync(window.Handle, window.ProcessId, node.Element, token, matches).ConfigureAwait(false);
    }
}
