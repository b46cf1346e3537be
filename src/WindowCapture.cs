namespace TViewAlertsCopier;

internal sealed record CapturedWindow(nint Handle, uint ProcessId, string WindowTitle);

internal static class WindowCapture
{
    /// <summary>
    /// Takes the root of any child handle, so the capture always names a top-level window.
    /// </summary>
    internal static CapturedWindow Read(nint hwnd)
    {
        var root = Native.GetAncestor(hwnd, Native.GetAncestorRoot);
        if (root == 0)
            root = hwnd;
        Native.GetWindowThreadProcessId(root, out uint processId);
        if (processId == 0)
            throw new InvalidOperationException("The selected window is no longer available.");
        return new(root, processId, Native.GetTitle(root));
    }
}

/// <summary>
/// A chosen point in physical screen pixels and the top-level window that was under it.
/// </summary>
internal sealed record MouseClick(nint Window, Native.Point Screen, uint ProcessId)
{
    internal static MouseClick Capture(nint window, Native.Point screen)
    {
        Native.GetWindowThreadProcessId(window, out uint processId);
        return new(window, screen, processId);
    }
}
