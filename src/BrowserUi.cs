using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Automation;

namespace TViewAlertsCopier;

/// <summary>
/// One element of a control-view snapshot. Parent is the index of the parent node, -1 for the
/// root; Type is the control type's name without "ControlType.".
/// </summary>
internal sealed record UiNode(
    int Index,
    int Parent,
    string Name,
    string Type,
    string ClassName,
    string AutomationId,
    System.Windows.Rect Bounds,
    bool Enabled,
    bool Offscreen,
    bool Actionable,
    AutomationElement Element);

/// <summary>
/// Nodes in tree order, each parent before its children. Partial means the read stopped early and
/// some elements are missing.
/// </summary>
internal sealed record UiSnapshot(IReadOnlyList<UiNode> Nodes, bool Partial)
{
    internal bool IsDescendant(int index, int ancestor)
    {
        // The step count bounds the climb even for a hand-built list with a parent cycle.
        for (int steps = 0; index >= 0 && index < Nodes.Count && steps <= Nodes.Count; steps++)
        {
            if (index == ancestor)
                return true;
            index = Nodes[index].Parent;
        }
        return false;
    }
}

internal static class BrowserUi
{
    private const int NodeBudget = 20000;
    private const int DepthLimit = 200;
    private static readonly TimeSpan TimeBudget = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Web pages pad names with no-break and zero-width spaces, which the eye reads as a plain
    /// space or as nothing: zero-width characters are removed, other whitespace runs become one space.
    /// </summary>
    internal static string Normalize(string text) =>
        Regex.Replace(Regex.Replace(text ?? "", @"[\u200B-\u200D\u2060\uFEFF]", ""), @"\s+", " ").Trim();

    internal static bool NameMatches(string name, params string[] names)
    {
        var normalized = Normalize(name);
        return names.Any(candidate => string.Equals(normalized, Normalize(candidate), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Walks the window's control view once, bringing each element's properties back with the
    /// walker step. Without includeInactive the content of an unselected tab is left out, since it
    /// belongs to a page the user does not see.
    /// </summary>
    internal static UiSnapshot Read(nint window, CancellationToken token, bool includeInactive)
    {
        token.ThrowIfCancellationRequested();
        var cache = new CacheRequest { TreeScope = TreeScope.Element };
        foreach (var property in new[] { AutomationElement.NameProperty, AutomationElement.ControlTypeProperty,
                 AutomationElement.ClassNameProperty, AutomationElement.AutomationIdProperty,
                 AutomationElement.BoundingRectangleProperty, AutomationElement.IsEnabledProperty,
                 AutomationElement.IsOffscreenProperty, AutomationElement.IsInvokePatternAvailableProperty,
                 SelectionItemPattern.IsSelectedProperty })
            cache.Add(property);

        var walker = TreeWalker.ControlViewWalker;
        var nodes = new List<UiNode>();
        var clock = Stopwatch.StartNew();
        bool partial = false;

        bool Spent()
        {
            bool spent = nodes.Count >= NodeBudget || clock.Elapsed > TimeBudget;
            partial |= spent;
            return spent;
        }

        void Visit(AutomationElement element, int parent, int depth)
        {
            token.ThrowIfCancellationRequested();
            if (Spent())
                return;
            var node = Node(element, nodes.Count, parent);
            nodes.Add(node);
            if (!includeInactive && node.Type == "TabItem" && element.GetCachedPropertyValue(SelectionItemPattern.IsSelectedProperty) is false)
                return;
            if (depth >= DepthLimit)
            {
                partial = true;
                return;
            }
            // An element that vanishes while the page updates ends the walk of its siblings; the
            // snapshot is then marked partial instead of failing as a whole.
            try
            {
                for (var child = walker.GetFirstChild(element, cache); child is not null && !Spent(); child = walker.GetNextSibling(child, cache))
                    Visit(child, node.Index, depth + 1);
            }
            catch (Exception error) when (error is ElementNotAvailableException or COMException)
            {
                partial = true;
            }
        }

        Visit(AutomationElement.FromHandle(window).GetUpdatedCache(cache), -1, 0);
        token.ThrowIfCancellationRequested();
        return new(nodes, partial);
    }

    /// <summary>
    /// The same node shape and clickability rule as LatestAlertsReader's own walk, so both readers
    /// feed AlertsLog alike.
    /// </summary>
    private static UiNode Node(AutomationElement element, int index, int parent)
    {
        var data = element.Cached;
        string type = data.ControlType.ProgrammaticName.Replace("ControlType.", "");
        bool actionable = element.GetCachedPropertyValue(AutomationElement.IsInvokePatternAvailableProperty) is bool invokable && invokable ||
            type is "Button" or "TabItem" or "Hyperlink" or "MenuItem" or "SplitButton";
        return new UiNode(index, parent, data.Name ?? "", type, data.ClassName ?? "", data.AutomationId ?? "",
            data.BoundingRectangle, data.IsEnabled, data.IsOffscreen, actionable, element);
    }
}
