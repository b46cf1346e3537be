using System.Text.RegularExpressions;
using System.Windows.Automation;

namespace TViewAlertsCopier;

/// <summary>
/// TradingView Desktop shows its charts as tabs of one window. The assumption here: each tab
/// header reaches UI Automation as a Group whose AutomationId is the chart tab's GUID and whose
/// class name (the page element's class list) names a tab; callers check the Group type and the
/// GUID, this class only the class name and which tab is the active one.
/// </summary>
internal static class DesktopChartTab
{
    /// <summary>
    /// A class list with a word starting with "tab" ("tab", "tab-1a2b", "tabItem") or ending in
    /// "Tab" ("chartTab"); "table" is not a tab.
    /// </summary>
    internal static bool TabClass(string className) =>
        Regex.IsMatch(className, @"(?:^|[^A-Za-z])[Tt]ab(?!le)|[a-z]Tab(?!le)", RegexOptions.CultureInvariant);

    /// <summary>
    /// Whether this tab header is the shown chart. Selection state is used where the header exposes
    /// it; otherwise the page's own marking in the class list ("active", "tab-selected",
    /// "isActive-…"; "inactive", "notActive" do not count).
    /// </summary>
    internal static bool Active(AutomationElement tab)
    {
        if (tab.TryGetCurrentPattern(SelectionItemPattern.Pattern, out var selection))
            return ((SelectionItemPattern)selection).Current.IsSelected;
        return Regex.IsMatch(tab.Current.ClassName, @"(?:^|[^A-Za-z])(?:active|selected|current)|(?<![Nn]ot|[Ii]n|[Uu]n)(?:Active|Selected|Current)", RegexOptions.CultureInvariant);
    }
}
