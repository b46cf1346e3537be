using System.Diagnostics;
using System.Windows.Automation;

namespace TViewAlertsCopier;

/// <summary>
/// The TradingView window the log is read from and the tab inside it that shows the Alerts log:
/// a browser tab page, or a TradingView Desktop chart tab. The tab is known by its UI Automation
/// element and runtime id, never by its title, since several tabs may carry the same title.
/// </summary>
internal sealed class SourceBinding
{
    private static readonly TimeSpan SwitchWait = TimeSpan.FromSeconds(3);

    private readonly ControlType? tabType;
    private readonly string tabTypeName;
    private readonly string tabAutomationId;
    private readonly int[]? tabRuntimeId;
    private AutomationElement? tab;
    // The page document that holds the Log tab, when there is one; a reloaded page replaces it.
    private AutomationElement? document;

    private SourceBinding(CapturedWindow window, AutomationElement? tab, AutomationElement? document, string? desktopTabId, string description)
    {
        Window = window;
        this.tab = tab;
        this.document = document;
        DesktopTabId = desktopTabId;
        TabIdentityDescription = description;
        tabType = tab?.Current.ControlType;
        tabTypeName = tabType?.ProgrammaticName.Replace("ControlType.", "") ?? "";
        tabAutomationId = tab?.Current.AutomationId ?? "";
        tabRuntimeId = tab?.GetRuntimeId();
    }

    internal CapturedWindow Window { get; }

    /// <summary>
    /// Whether reading may bring the saved tab back when the user has switched to another one.
    /// </summary>
    internal bool AutoReturn { get; set; } = true;

    internal Action<string>? Diagnostic { get; set; }

    /// <summary>
    /// The GUID of the saved TradingView Desktop chart tab; null for a browser tab or no tab.
    /// </summary>
    internal string? DesktopTabId { get; }

    internal string TabIdentityDescription { get; }

    /// <summary>
    /// Reads the window once and saves the tab that holds Alerts → Log, in this order: the outermost
    /// selected tab around the Log tab (a tab page that contains the page), the active TradingView
    /// Desktop chart tab, or the selected browser tab outside the page document. A window with
    /// none of them is bound as a whole. With diagnostic, a failure says what the read found.
    /// </summary>
    internal static SourceBinding Capture(nint window, CancellationToken token, bool diagnostic = true)
    {
        var captured = WindowCapture.Read(window);
        var snapshot = BrowserUi.Read(captured.Handle, token, includeInactive: false);
        var log = AlertsLog.FindLogTab(snapshot) ?? throw new InvalidOperationException(
            "Open Alerts → Log in the selected TradingView window first." + (diagnostic ? " " + Summary(snapshot) : ""));
        var document = Ancestors(snapshot, log).FirstOrDefault(node => node.Type == "Document");
        // Only tabs around the whole page count; a tab inside the page is part of TradingView.
        var page = Ancestors(snapshot, document ?? log).LastOrDefault(node => node.Type == "TabItem" && Selected(node.Element!));

        string? desktopTabId = null;
        string kind = "browser tab";
        if (page is null)
        {
            var desktopTabs = DesktopTabs(snapshot).Where(node => DesktopChartTab.Active(node.Element!)).ToArray();
            if (desktopTabs.Length == 1)
            {
                page = desktopTabs[0];
                desktopTabId = page.AutomationId;
                kind = "TradingView Desktop tab " + desktopTabId;
            }
        }
        if (page is null && document is not null)
        {
            // A browser's tab strip lies outside every page document.
            var browserTabs = snapshot.Nodes.Where(node => node.Type == "TabItem" && node.Enabled &&
                !Ancestors(snapshot, node).Any(ancestor => ancestor.Type == "Document") && Selected(node.Element!)).ToArray();
            if (browserTabs.Length == 1)
                page = browserTabs[0];
        }
        token.ThrowIfCancellationRequested();

        if (page is null)
            return new(captured, null, document?.Element, null,
                $"the whole window “{captured.WindowTitle}” (process {captured.ProcessId}); it shows no tab that can be told apart, so tab switches are not detected");
        if (!ElementTools.BelongsToWindow(page.Element!, captured.Handle))
            throw new InvalidOperationException("The tab that holds Alerts → Log is not part of the selected window." + (diagnostic ? " " + Summary(snapshot) : ""));
        var id = string.Join(".", page.Element!.GetRuntimeId());
        string title = kind == "browser tab" ? $"browser tab “{BrowserUi.Normalize(page.Name)}”" : kind;
        return new(captured, page.Element, document?.Element, desktopTabId,
            $"{title} (UI Automation runtime id {id}) in “{captured.WindowTitle}” (process {captured.ProcessId})");
    }

    /// <summary>
    /// Identity plus a cheap look at the saved page: a replaced document (a reloaded page) fails
    /// here as a provider error, so the reader rediscovers the page before it reads stale elements.
    /// </summary>
    internal void Validate()
    {
        ValidateIdentity();
        if (document is not null && document.Current.ControlType != ControlType.Document)
            throw new InvalidOperationException("The saved TradingView page was replaced.");
    }

    /// <summary>
    /// A closed window or a handle now owned by another process is a different source altogether
    /// (SourceIdentityException); another active tab is only a switched view (a plain
    /// InvalidOperationException), which the reader may recover from.
    /// </summary>
    internal void ValidateIdentity()
    {
        ValidateWindow();
        if (tab is not null && !IsActive(tab))
            throw new InvalidOperationException("Another tab is active in the saved TradingView window.");
    }

    /// <summary>
    /// Returns false when the saved tab is already shown. Otherwise it selects exactly the saved tab,
    /// found again by its runtime id, and returns true; it refuses when automatic return is off
    /// and fails when the saved tab is gone, rather than taking another tab with the same title.
    /// </summary>
    internal bool RestoreSavedTab(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        ValidateWindow();
        if (tab is null || IsActive(tab))
            return false;
        if (!AutoReturn)
            throw new InvalidOperationException("Another tab is shown in the saved TradingView window and automatic return is off. Return to the saved tab to resume.");

        var saved = FindSavedTab(token);
        if (saved is null || !ElementTools.BelongsToWindow(saved, Window.Handle))
            throw new ElementNotAvailableException("The saved TradingView tab was closed. Select the TradingView window again.");
        token.ThrowIfCancellationRequested();
        // Checked right before the switch, so the selection can only land in the saved window.
        ValidateWindow();
        if (DesktopTabId is null)
            ((SelectionItemPattern)saved.GetCurrentPattern(SelectionItemPattern.Pattern)).Select();
        else
            ((InvokePattern)saved.GetCurrentPattern(InvokePattern.Pattern)).Invoke();
        tab = saved;

        // The page may switch a moment after the request, so its state is polled briefly.
        for (var clock = Stopwatch.StartNew(); !IsActive(saved) && clock.Elapsed < SwitchWait;)
        {
            token.WaitHandle.WaitOne(100);
            token.ThrowIfCancellationRequested();
        }
        ValidateIdentity();
        Diagnostic?.Invoke("Automatically returned to the saved " + TabIdentityDescription + ".");
        return true;
    }

    /// <summary>
    /// Takes fresh elements from a new snapshot: the saved tab when its runtime id is still there,
    /// and the document that now holds the Log tab.
    /// </summary>
    internal void RefreshDocument(UiSnapshot snapshot)
    {
        if (tab is not null && tabRuntimeId is not null)
        {
            var current = snapshot.Nodes.FirstOrDefault(node => node.Element is not null &&
                node.Type == tabTypeName && node.AutomationId == tabAutomationId &&
                node.Element.GetRuntimeId().SequenceEqual(tabRuntimeId));
            if (current is not null)
                tab = current.Element;
        }
        var log = AlertsLog.FindLogTab(snapshot);
        if (log is not null && Ancestors(snapshot, log).FirstOrDefault(node => node.Type == "Document") is { Element: { } page })
            document = page;
    }

    private void ValidateWindow()
    {
        Native.GetWindowThreadProcessId(Window.Handle, out uint processId);
        if (processId == 0)
            throw new SourceIdentityException("The saved TradingView window was closed. Select TradingView again.");
        if (processId != Window.ProcessId)
            throw new SourceIdentityException("The saved TradingView window now belongs to another program. Select TradingView again.");
    }

    private bool IsActive(AutomationElement element) => DesktopTabId is null ? Selected(element) : DesktopChartTab.Active(element);

    /// <summary>
    /// Searches the live window for the element with the saved runtime id; type and AutomationId
    /// only narrow the search.
    /// </summary>
    private AutomationElement? FindSavedTab(CancellationToken token)
    {
        var condition = new AndCondition(
            new PropertyCondition(AutomationElement.ControlTypeProperty, tabType),
            new PropertyCondition(AutomationElement.AutomationIdProperty, tabAutomationId));
        foreach (AutomationElement candidate in AutomationElement.FromHandle(Window.Handle).FindAll(TreeScope.Descendants, condition))
        {
            token.ThrowIfCancellationRequested();
            if (candidate.GetRuntimeId().SequenceEqual(tabRuntimeId!))
                return candidate;
        }
        return null;
    }

    private static bool Selected(AutomationElement element) =>
        element.TryGetCurrentPattern(SelectionItemPattern.Pattern, out var pattern) && ((SelectionItemPattern)pattern).Current.IsSelected;

    private static IEnumerable<UiNode> DesktopTabs(UiSnapshot snapshot) => snapshot.Nodes.Where(node =>
        node.Type == "Group" && node.Enabled && !node.Offscreen && node.Element is not null &&
        DesktopChartTab.TabClass(node.ClassName) && Guid.TryParse(node.AutomationId, out _));

    /// <summary>
    /// The ancestors of a node, nearest first, without the node itself.
    /// </summary>
    private static IEnumerable<UiNode> Ancestors(UiSnapshot snapshot, UiNode node)
    {
        for (int index = node.Parent, steps = 0; index >= 0 && steps++ < snapshot.Nodes.Count; index = snapshot.Nodes[index].Parent)
            yield return snapshot.Nodes[index];
    }

    private static string Summary(UiSnapshot snapshot) =>
        $"(Read {snapshot.Nodes.Count} elements{(snapshot.Partial ? ", stopped early" : "")}; " +
        $"tabs: {snapshot.Nodes.Count(node => node.Type == "TabItem")}; " +
        $"TradingView Desktop tab headers: {DesktopTabs(snapshot).Count()}; " +
        $"Alerts-named elements: {snapshot.Nodes.Count(node => BrowserUi.NameMatches(node.Name, "Alerts", "Оповещения", "Сигналы"))}.)";
}
